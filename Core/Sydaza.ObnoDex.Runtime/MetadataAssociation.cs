using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Ссылка свойства Property класса Class. Класс ссылки задаётся атрибутом ref-class или,
	/// при нескольких вариантах, элементами case; вариант выбирает свойство-селектор (атрибут selector).
	/// </summary>
	public class MetadataAssociation
	{
		internal MetadataAssociation(MetadataProperty property)
		{
			Property = property;
			XmlNode node = property.SourceNode;
			MetadataClassList classes = property.Class.Metadata.Classes;
			string selector = XmlUtils.GetAttr(node, "selector", null);
			if (selector != null)
			{
				Selector = property.Class.Properties.Need(selector);
				Selector.IsSelector = true;
			}
			Refs = new MetadataAssociationRefList();
			string refClass = XmlUtils.GetAttr(node, "ref-class", null);
			if (refClass != null)
				Refs.Items.Add(new MetadataAssociationRef(this, classes.Need(refClass), node));
			foreach (XmlNode caseNode in node.SelectNodes("case"))
				Refs.Items.Add(new MetadataAssociationRef(this, classes.Need(XmlUtils.NeedAttr(caseNode, "ref-class")), caseNode));
		}

		public MetadataProperty Property { get; }

		public MetadataClass Class
		{
			get { return Property.Class; }
		}

		/// <summary>Свойство-селектор, выбирающее класс ссылки, или null.</summary>
		public MetadataProperty Selector { get; }

		public MetadataAssociationRefList Refs { get; }
	}
}
