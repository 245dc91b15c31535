/*
 * Builds an object view from its XML node: the name defaults to "default", the caption to the
 * name, and the script is the node's own text. VirtualProperties starts empty, and
 * MetadataClass.ResolveVirtualProperties fills it later from SourceNode.
 */
using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Представление объекта: object-view[@name @caption], текст - скрипт, дочерние virtual-property.</summary>
	public class MetadataObjectView
	{
		internal MetadataObjectView(XmlNode node)
		{
			SourceNode = node;
			Name = XmlUtils.GetAttr(node, "name", "default");
			Caption = XmlUtils.GetAttr(node, "caption", Name);
			Script = XmlUtils.GetOwnText(node);
			VirtualProperties = new MetadataList<MetadataVirtualProperty>();
		}

		public string Name { get; }
		public string Caption { get; }
		public string Script { get; }
		public XmlNode SourceNode { get; }
		public MetadataList<MetadataVirtualProperty> VirtualProperties { get; }
	}
}
