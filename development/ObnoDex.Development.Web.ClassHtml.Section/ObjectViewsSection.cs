/*
 * Lists the class's object views taken from the parsed metadata rather than raw XML, one row per
 * view with name and caption, and its script highlighted as ASP markup with embedded VBScript.
 */
using Sydaza.ObnoDex.Runtime;
using ObnoDex.Development.Web.Html;
using ObnoDex.Development.Web.Lexing;

namespace ObnoDex.Development.Web.ClassHtml.Section
{
    public class ObjectViewsSection : ClassSection
    {
        public ObjectViewsSection(ClassHtmlBuilder classBuilder) :
            base(classBuilder,
                 "Представления объектов",
                 "object-view", "objectview",
                 CreateRows<MetadataObjectView>(classBuilder.Class, classBuilder.Class.ObjectViews, CreateRow))
        { }

        /// <summary>
        /// The Details block has no heading, so the formatted script appears alone under the row.
        /// </summary>
        private static Row CreateRow(MetadataClass cls, MetadataObjectView objectView)
        {
            return new Row(GetNameTypeCaptionCells(GetNameHtml(objectView.Name),
                                                   null,
                                                   GetCaptionHtml(objectView.Caption)),
                           new Details(null, CodeFormatter.FormatAspCode(objectView.Script)));
        }
    }
}
