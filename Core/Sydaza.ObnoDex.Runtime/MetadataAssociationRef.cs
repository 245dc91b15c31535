using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Вариант ссылки: класс RefClass. Описывается атрибутами свойства-ссылки или его элементом
	/// case[@ref-class @selector-value @ref-role @ref-object-view @aggregation-type].
	/// </summary>
	public class MetadataAssociationRef
	{
		internal MetadataAssociationRef(MetadataAssociation association, MetadataClass refClass, XmlNode node)
		{
			Association = association;
			RefClass = refClass;
			SelectorValue = XmlUtils.GetAttr(node, "selector-value", null);
			AssociationObjectView = XmlUtils.GetAttr(node, "ref-object-view", null);
			AggregationBuiltIn = XmlUtils.GetAttr(node, "aggregation-type") == "built-in";
		}

		public MetadataAssociation Association { get; private set; }
		public MetadataClass RefClass { get; private set; }
		public string SelectorValue { get; private set; }
		/// <summary>Представление объекта ссылки, которое показывается в ссылающемся объекте (null - по умолчанию).</summary>
		public string AssociationObjectView { get; private set; }
		/// <summary>Потомки показываются внутри владельца (aggregation-type='built-in').</summary>
		public bool AggregationBuiltIn { get; private set; }
	}
}
