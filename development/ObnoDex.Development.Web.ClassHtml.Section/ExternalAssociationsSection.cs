/*
 * Lists the class's external association references, leaving out those whose association property
 * is an aggregation. GetNonAggregationExternalAssociations filters ExternalRefs into an array,
 * which is then turned into rows for the base section.
 */
using Sydaza.ObnoDex.Runtime;
using ObnoDex.Development.Web.Html;

namespace ObnoDex.Development.Web.ClassHtml.Section
{
    public class ExternalAssociationsSection : ClassSection
    {
        public ExternalAssociationsSection(ClassHtmlBuilder classBuilder)
            : base(classBuilder, "Внешние ссылки", null, "associationin", CreateRows<MetadataAssociationRef>(classBuilder.Class, GetNonAggregationExternalAssociations(classBuilder.Class), CreateRow))
        {
        }

        private static MetadataAssociationRef[] GetNonAggregationExternalAssociations(MetadataClass cls)
        {
            var associations = new System.Collections.Generic.List<MetadataAssociationRef>();
            foreach (MetadataAssociationRef item in cls.ExternalRefs)
            {
                if (!item.Association.Property.IsAggregation)
                {
                    associations.Add(item);
                }
            }
            return associations.ToArray();
        }

        private static Row CreateRow(MetadataClass cls, MetadataAssociationRef externalRef)
        {
            MetadataProperty property = externalRef.Association.Property;
			// Each row names the referencing property as its class reference, a dot and the
			// property name, e.g. Order.Customer. The caption is that property's class caption,
			// not the property's own, and the type cell stays empty.
			return new Row(
			GetNameTypeCaptionCells(
                GetClassRefNameHtml(property.Class) + "." + property.Name, null, GetCaptionHtml(property.Class.Caption))
				);
        }
    }
}
