using System.Collections.Generic;
using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Класс метаданных: class[@name @caption @list-caption @data-table @order-by @prog-id @is-root ...].
	/// Свойство-идентификатор неявное: ID, поле ID, char(12).
	/// </summary>
	public class MetadataClass
	{
		internal MetadataClass(ApplicationMetadata metadata, XmlElement node)
		{
			Metadata = metadata;
			SourceNode = node;
			Name = XmlUtils.NeedAttr(node, "name");
			Caption = XmlUtils.GetAttr(node, "caption", Name);
			IdentName = Name.Replace('/', '_');
			DataTable = XmlUtils.GetAttr(node, "data-table", IdentName);
			OrderBy = XmlUtils.GetAttr(node, "order-by", "");
			IsRoot = XmlUtils.GetBoolAttr(node, "is-root", false);
			SessionMemberProgId = XmlUtils.GetAttr(node, "prog-id", IdentName);
			XmlElement idNode = node.OwnerDocument.CreateElement("property");
			idNode.SetAttribute("name", "ID");
			idNode.SetAttribute("caption", "Идентификатор");
			idNode.SetAttribute("purpose", "id");
			IDProperty = new MetadataProperty(this, idNode);
			Properties.Items.Add(IDProperty);
			AllProperties.Items.Add(IDProperty);
			foreach (XmlElement propertyNode in node.SelectNodes("property"))
			{
				MetadataProperty property = new MetadataProperty(this, propertyNode);
				AllProperties.Items.Add(property);
				if (!property.IsVirtual)
					Properties.Items.Add(property);
			}
		}

		/// <summary>Второй проход, когда все классы созданы: ссылки, потомки, владельцы.</summary>
		internal void ResolveAssociations()
		{
			foreach (MetadataProperty property in Properties)
			{
				if (!property.IsLink)
					continue;
				property.Association = new MetadataAssociation(property);
				Associations.Items.Add(property.Association);
				if (property.IsAggregation)
					Owners.Items.Add(property.Association);
				foreach (MetadataAssociationRef reference in property.Association.Refs)
				{
					if (reference.RefClass != this)
						reference.RefClass.FExternalRefs.Add(reference);
					if (property.IsAggregation)
						reference.RefClass.Childs.Items.Add(new MetadataChildRef(reference));
				}
			}
		}

		/// <summary>Третий проход: представления.</summary>
		internal void ResolveObjectViews()
		{
			foreach (XmlNode viewNode in SourceNode.SelectNodes("object-view"))
				ObjectViews.Items.Add(new MetadataObjectView(viewNode));
		}

		/// <summary>Четвёртый проход: виртуальные свойства представлений (ссылаются на потомков и представления других классов).</summary>
		internal void ResolveVirtualProperties()
		{
			foreach (MetadataObjectView view in ObjectViews)
				foreach (XmlNode node in view.SourceNode.SelectNodes("virtual-property"))
					view.VirtualProperties.Items.Add(new MetadataVirtualProperty(this, node));
		}

		private readonly List<MetadataAssociationRef> FExternalRefs = new List<MetadataAssociationRef>();

		public ApplicationMetadata Metadata { get; }
		public XmlNode SourceNode { get; }
		public string Name { get; }
		public string Caption { get; }
		/// <summary>Имя, годное для имени элемента XML: Name с '/' заменённым на '_'.</summary>
		public string IdentName { get; }
		public string DataTable { get; }
		public string OrderBy { get; }
		public bool IsRoot { get; }
		public string SessionMemberProgId { get; }
		public MetadataProperty IDProperty { get; }
		/// <summary>Свойства с полями таблицы, начиная с ID.</summary>
		public readonly MetadataPropertyList Properties = new MetadataPropertyList();
		/// <summary>Properties и виртуальные свойства.</summary>
		public readonly MetadataPropertyList AllProperties = new MetadataPropertyList();
		public readonly MetadataChildRefList Childs = new MetadataChildRefList();
		/// <summary>Ссылки всех свойств-ссылок класса (и association, и aggregation).</summary>
		public readonly MetadataList<MetadataAssociation> Associations = new MetadataList<MetadataAssociation>();
		/// <summary>Ссылки свойств-агрегаций: на классы-владельцы.</summary>
		public readonly MetadataList<MetadataAssociation> Owners = new MetadataList<MetadataAssociation>();
		public readonly MetadataObjectViewList ObjectViews = new MetadataObjectViewList();

		/// <summary>Варианты ссылок других классов, указывающие на этот класс.</summary>
		public IEnumerable<MetadataAssociationRef> ExternalRefs
		{
			get { return FExternalRefs; }
		}

		/// <summary>Имя типа обёртки (013): последняя часть Name.</summary>
		public string TypeName
		{
			get { return Name.Substring(Name.LastIndexOf('/') + 1); }
		}

		/// <summary>Пространство имён обёртки: ObnoDex.Data и части Name до последней.</summary>
		public string TypeNamespace
		{
			get
			{
				int slash = Name.LastIndexOf('/');
				return slash < 0 ? "ObnoDex.Data" : "ObnoDex.Data." + Name.Substring(0, slash).Replace('/', '.');
			}
		}
	}
}
