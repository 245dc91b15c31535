using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Вариант ссылки: класс RefClass. Описывается атрибутами свойства-ссылки или его элементом
	/// case[@ref-class @selector-value @ref-role @ref-object-view].
	/// </summary>
	public class MetadataAssociationRef
	{
		internal MetadataAssociationRef(MetadataAssociation association, MetadataClass refClass, XmlNode node)
		{
			Association = association;
			RefClass = refClass;
			SelectorValue = XmlUtils.GetAttr(node, "selector-value", null);
			AssociationObjectView = XmlUtils.GetAttr(node, "ref-object-view", null);
			if (association.Property.IsAggregation)
				foreach (XmlNode aggregation in refClass.SourceNode.SelectNodes("aggregation"))
					if (XmlUtils.GetAttr(aggregation, "ref-class") == association.Class.Name && XmlUtils.GetAttr(aggregation, "ref-property") == association.Property.Name)
						AggregationBuiltIn = XmlUtils.GetBoolAttr(aggregation, "is-built-in", false);
		}

		public MetadataAssociation Association { get; }
		public MetadataClass RefClass { get; }
		public string SelectorValue { get; }
		/// <summary>Представление объекта ссылки, которое показывается в ссылающемся объекте (null - по умолчанию).</summary>
		public string AssociationObjectView { get; }
		/// <summary>
		/// У ссылки на владельца: потомки встроены во владельца - элемент владельца
		/// aggregation[@ref-class=класс потомка @ref-property=свойство @is-built-in='true'].
		/// </summary>
		public bool AggregationBuiltIn { get; }
	}
}
