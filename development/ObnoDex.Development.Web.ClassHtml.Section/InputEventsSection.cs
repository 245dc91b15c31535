/*
 * Lists the class's input events, read directly from the input-event child elements of the class's
 * source XML node. Each row shows the name attribute as the name and the id attribute in the
 * caption cell. The element's inner text, formatted as VBScript, goes into a details block.
 */
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using ObnoDex.Development.Web.Html;
using ObnoDex.Development.Web.Lexing;

namespace ObnoDex.Development.Web.ClassHtml.Section
{
    public class InputEventsSection: ClassSection
    {
        public InputEventsSection(ClassHtmlBuilder classBuilder)
            : base(classBuilder, "События ввода", "input-event", "event", CreateRows<XmlElement>(classBuilder.Class, classBuilder.Class.SourceNode.SelectNodes("input-event"), CreateRow))
        {
        }

        private static Row CreateRow(MetadataClass cls, XmlElement inputEvent)
        {
            return new Row(
                    GetNameTypeCaptionCells(
                        GetNameHtml(
                            inputEvent.GetAttribute("name")),
                        null,
                        GetCaptionHtml(
                            inputEvent.GetAttribute("id"))),
                    new[] { new Details(null, CodeFormatter.FormatVbScriptCode(inputEvent.InnerText)) }
                );
        }

    }
}
