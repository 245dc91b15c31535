/*
 * Builds the class page section that lists every <method> child of the class's source XML node,
 * one row per element, showing its name and caption and, as the row's detail block, the element's
 * inner text highlighted as VBScript.
 */
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using ObnoDex.Development.Web.Html;
using ObnoDex.Development.Web.Lexing;

namespace ObnoDex.Development.Web.ClassHtml.Section
{
    public class MethodsSection : ClassSection
    {
        public MethodsSection(ClassHtmlBuilder classBuilder) :
            base(classBuilder,
                 "Методы",
                 "method", "method",
                 CreateRows<XmlElement>(classBuilder.Class,
                            classBuilder.Class.SourceNode.SelectNodes("method"),
                            CreateRow))
        { }

        /// <summary>
        /// No type is shown for a method, so the type cell is null; the whole InnerText of the
        /// element, including text of any nested elements, goes to the VBScript formatter.
        /// </summary>
        private static Row CreateRow(MetadataClass cls, XmlElement method)
        {
            return new Row(GetNameTypeCaptionCells(GetNameHtml(method.GetAttribute("name")),
                                                   null,
                                                   GetCaptionHtml(method.GetAttribute("caption"))),
                           new Details(null, CodeFormatter.FormatVbScriptCode(method.InnerText)));
        }
    }
}
