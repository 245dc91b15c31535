/*
 * Reads one enumeration value from its XML node: value is required, and caption falls back to the
 * value text.
 */
using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Значение перечисления свойства: lookup-value[@value @caption].</summary>
	public class MetadataLookupValue
	{
		internal MetadataLookupValue(XmlNode node)
		{
			Value = XmlUtils.NeedAttr(node, "value");
			Caption = XmlUtils.GetAttr(node, "caption", Value);
		}

		public string Value { get; }
		public string Caption { get; }
	}
}
