/*
 * Lists the class's child references, one row each, with the child class's reference name and the
 * child class's caption. The type cell is passed null.
 */
using Sydaza.ObnoDex.Runtime;
using ObnoDex.Development.Web.Html;

namespace ObnoDex.Development.Web.ClassHtml.Section
{
    // childs wich shall be in 'aggregation' subject area
    public class AggregationChildrenSection : ClassSection
    {
        public AggregationChildrenSection(ClassHtmlBuilder classBuilder)
            : base(classBuilder, "Дочерние объекты", null, "child", CreateRows<MetadataChildRef>(classBuilder.Class, classBuilder.Class.Childs, CreateRow))
        {
        }

        private static Row CreateRow(MetadataClass cls, MetadataChildRef childRef)
        {
			return new Row(
				GetNameTypeCaptionCells(
                    GetClassRefNameHtml(childRef.ChildClass), null, GetCaptionHtml(childRef.ChildClass.Caption)));
        }
    }
}
