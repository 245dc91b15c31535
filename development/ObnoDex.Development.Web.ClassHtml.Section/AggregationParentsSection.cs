/*
 * Lists the class's Owners associations, one row per association. Each row shows the association
 * property's name, its type and its caption, unlike the children and external sections, which pass
 * null for the type cell.
 */
using Sydaza.ObnoDex.Runtime;
using ObnoDex.Development.Web.Html;

namespace ObnoDex.Development.Web.ClassHtml.Section
{
    public class AggregationParentsSection : ClassSection
    {
        public AggregationParentsSection(ClassHtmlBuilder classBuilder)
            : base(classBuilder, "Родительские объекты", "property", "parent", CreateRows<MetadataAssociation>(classBuilder.Class, classBuilder.Class.Owners, CreateRow))
        {
        }

        private static Row CreateRow(MetadataClass cls, MetadataAssociation parentAssociation)
        {
			return new Row(
				GetNameTypeCaptionCells(
                    GetPropertyNameHtml(parentAssociation.Property), 
                    GetPropertyTypeHtml(parentAssociation.Property), 
                    GetCaptionHtml(parentAssociation.Property.Caption)));
        }
    }
}
