using System.Xml;
using Sydaza.InDbs;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Свойство класса: property[@name @caption @data-field @data-type @data-length @purpose='data|association|aggregation'
	/// @ref-class @selector @is-virtual @is-extension] с дочерними case и lookup-value.
	/// Ссылки хранятся в поле char(12) с идентификатором объекта.
	/// </summary>
	public partial class MetadataProperty
	{
		internal MetadataProperty(MetadataClass cls, XmlElement node)
		{
			Class = cls;
			SourceNode = node;
			Name = XmlUtils.NeedAttr(node, "name");
			Caption = XmlUtils.GetAttr(node, "caption", Name);
			DataField = XmlUtils.GetAttr(node, "data-field", Name);
			switch (XmlUtils.GetAttr(node, "purpose", "data"))
			{
				case "id": Purpose = MetadataPropertyPurpose.Id; break;
				case "association": Purpose = MetadataPropertyPurpose.Ref; break;
				case "aggregation": Purpose = MetadataPropertyPurpose.Aggregation; break;
				default: Purpose = MetadataPropertyPurpose.Data; break;
			}
			bool idLike = IsId || IsLink;
			DataType = idLike ? DataType.MetaString : InDbUtils.ObnoDexDataTypeToDataType(XmlUtils.GetAttr(node, "data-type", "string"));
			DataLength = idLike ? 12 : InDbUtils.FieldLength(DataType, XmlUtils.GetIntAttr(node, "data-length", 0));
			IsVirtual = XmlUtils.GetBoolAttr(node, "is-virtual", false);
			IsExtension = XmlUtils.GetBoolAttr(node, "is-extension", false);
			LookupValues = new MetadataLookupValueList();
			foreach (XmlNode valueNode in node.SelectNodes("lookup-value"))
				LookupValues.Items.Add(new MetadataLookupValue(valueNode));
		}

		public MetadataClass Class { get; }
		public XmlNode SourceNode { get; }
		public string Name { get; }
		public string Caption { get; }
		public string DataField { get; }
		public DataType DataType { get; }
		public int DataLength { get; }
		public MetadataPropertyPurpose Purpose { get; }
		/// <summary>Ссылка свойства-ссылки (null у свойств данных).</summary>
		public MetadataAssociation Association { get; internal set; }
		public MetadataLookupValueList LookupValues { get; }
		/// <summary>Свойство выбирает класс ссылки другого свойства.</summary>
		public bool IsSelector { get; internal set; }
		public bool IsExtension { get; }
		/// <summary>Виртуальное свойство (is-virtual): нет поля в таблице, нет в Properties, есть в AllProperties.</summary>
		internal bool IsVirtual { get; }

		public bool IsId
		{
			get { return Purpose == MetadataPropertyPurpose.Id; }
		}

		public bool IsData
		{
			get { return Purpose == MetadataPropertyPurpose.Data; }
		}

		public bool IsAssociation
		{
			get { return Purpose == MetadataPropertyPurpose.Ref; }
		}

		public bool IsAggregation
		{
			get { return Purpose == MetadataPropertyPurpose.Aggregation; }
		}

		public bool IsLink
		{
			get { return IsAssociation || IsAggregation; }
		}

		/// <summary>Свойство, которое вводит пользователь: не идентификатор, не селектор и не расширение.</summary>
		public bool IsUserField
		{
			get { return !IsId && !IsSelector && !IsExtension && !IsVirtual; }
		}

		/// <summary>Класс и имя свойства (их называют сообщения 006): Sample/Customer.Name.</summary>
		public override string ToString()
		{
			return Class.Name + "." + Name;
		}
	}
}
