/*
 * Keeps the config element so callers can read its raw XML through SourceNode.
 */
using System.Xml;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Настройки из Meta/_config.xml (элемент config).</summary>
	public class ApplicationConfig
	{
		internal ApplicationConfig(XmlNode sourceNode)
		{
			SourceNode = sourceNode;
		}

		public XmlNode SourceNode { get; }
	}
}
