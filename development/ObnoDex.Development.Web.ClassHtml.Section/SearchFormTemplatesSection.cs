/*
 * Lists the <search-form-template> elements of the class's source XML. Each row gets a stack of
 * detail blocks: the form markup as HTML, then the form script as VBScript when there is one, then
 * the parameters and text of the SQL select template the form refers to, rendered by the public
 * helpers of SqlSelectTemplatesSection. When the referenced template cannot be found, a red
 * warning entry takes the place of those two blocks.
 */
using System.Collections.Generic;
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;
using ObnoDex.Development.Web.Html;
using ObnoDex.Development.Web.Lexing;

namespace ObnoDex.Development.Web.ClassHtml.Section
{
    public class SearchFormTemplatesSection : ClassSection
    {
        public SearchFormTemplatesSection(ClassHtmlBuilder classBuilder) :
            base(classBuilder,
                 "Формы поиска",
                 "search-form-template", "search-form-template",
                 CreateRows<XmlElement>(classBuilder.Class,
                            classBuilder.Class.SourceNode.SelectNodes("search-form-template"),
                            CreateRow))
        { }

        private static Row CreateRow(MetadataClass cls, XmlElement searchFormTemplate)
        {
            // The script lives in an optional <script> child; without one the text stays empty and
            // the script block is not added further down.
            XmlNode scriptNode = searchFormTemplate.SelectSingleNode("script");
            string scriptText = scriptNode != null
                    ? XmlUtils.GetOwnText(scriptNode)
                    : string.Empty;
            string markupText = XmlUtils.GetOwnText(searchFormTemplate);
            // The markup block is always the first entry, whatever else is appended after it.
            var templateDetailsList = new List<Details>
                {
                    new Details("Разметка формы (HTML)", CodeFormatter.FormatHtmlCode(markupText))
                };
            if (!string.IsNullOrEmpty(scriptText))
                templateDetailsList.Add(new Details("Скрипт формы", CodeFormatter.FormatVbScriptCode(scriptText)));
            // The attribute names a sibling <sql-select-template> under the same class node,
            // matched on its name attribute; SelectSingleNode takes the first match.
            var sqlSelectTemplateName = searchFormTemplate.GetAttribute("sql-select-template");
            var sqlSelectTemplate = (XmlElement)cls.SourceNode.SelectSingleNode(
                "sql-select-template[@name='" + sqlSelectTemplateName + "']");

            if (sqlSelectTemplate != null)
            {
                templateDetailsList.Add(new Details("Параметры шаблона поиска <i>" + sqlSelectTemplateName + "</i>",
                                                    SqlSelectTemplatesSection.GenerateParametersHtml(
                                                            sqlSelectTemplate)));
                templateDetailsList.Add(new Details("Текст шаблона поиска <i>" + sqlSelectTemplateName + "</i>",
                                                    SqlSelectTemplatesSection.GenerateCodeHtml(sqlSelectTemplate)));
            }
            else
            {
                // The warning entry has null content, so only its red heading shows, making the
                // unresolved reference visible on the page.
                templateDetailsList.Add(new Details(
                                                "<span style='color: red; font-weight: bold;'>Не найден шаблон поиска " +
                                                sqlSelectTemplateName + "</span>", null));
            }
            return new Row(
                    GetNameTypeCaptionCells(
                            GetNameHtml(searchFormTemplate.GetAttribute("name")),
                            null,
                            GetCaptionHtml(searchFormTemplate.GetAttribute("caption"))),
                    templateDetailsList.ToArray());
        }
    }
}
