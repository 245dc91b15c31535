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

		public string Name { get; private set; }
		public string Caption { get; private set; }
		public string Script { get; private set; }
		public XmlNode SourceNode { get; private set; }
		public MetadataList<MetadataVirtualProperty> VirtualProperties { get; private set; }
	}
}
