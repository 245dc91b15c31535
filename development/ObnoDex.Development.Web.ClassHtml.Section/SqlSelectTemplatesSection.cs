/*
 * Lists the <sql-select-template> elements of the class's XML, each row giving name and caption
 * plus two detail blocks: a nested table of the template's <param> children and the template text
 * highlighted by the SQL template lexer. The two generators are public and static so that
 * SearchFormTemplatesSection can show a referenced template in exactly the same form.
 */
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;
using ObnoDex.Development.Web.Html;
using ObnoDex.Development.Web.Lexing;

namespace ObnoDex.Development.Web.ClassHtml.Section
{
    public class SqlSelectTemplatesSection : ClassSection
    {
        public SqlSelectTemplatesSection(ClassHtmlBuilder classBuilder) :
            base(classBuilder,
                 "Шаблоны поиска",
                 "sql-select-template", "sql-select-template",
                 CreateRows<XmlElement>(classBuilder.Class,
                            classBuilder.Class.SourceNode.SelectNodes("sql-select-template"),
                            CreateRow))
        { }

        private static Row CreateRow(MetadataClass cls, XmlElement sqlSelectTemplate)
        {
            return new Row(
                    GetNameTypeCaptionCells(GetNameHtml(sqlSelectTemplate.GetAttribute("name")), null,
                                            GetCaptionHtml(sqlSelectTemplate.GetAttribute("caption"))),
                    new Details("Параметры", GenerateParametersHtml(sqlSelectTemplate)),
                    new Details("Шаблон", GenerateCodeHtml(sqlSelectTemplate)));
        }

        public static string GenerateCodeHtml(XmlElement sqlSelectTemplate)
        {
            return CodeFormatter.FormatSqlSelectTemplateCode(XmlUtils.GetOwnText(sqlSelectTemplate));
        }

        public static string GenerateParametersHtml(XmlElement sqlSelectTemplate)
        {
            // Reuses CreateRows with a null class, which is harmless because CreateParameterRow
            // never reads it, and renders the rows as a standalone table.
            return Row.GenerateTableOuterHtml(
                    CreateRows<XmlElement>(null, sqlSelectTemplate.SelectNodes("param"),
                               CreateParameterRow), null);
        }

        private static Row CreateParameterRow(MetadataClass cls, XmlElement parameter)
        {
            // The second cell shows data-type, with data-length appended in brackets when present:
            // data-type varchar with data-length 50 gives varchar[50], in gray.
            var type = parameter.GetAttribute("data-type");
            var length = parameter.GetAttribute("data-length");
            if (!string.IsNullOrEmpty(length))
                type = type + "[" + length + "]";
            return new Row(parameter.GetAttribute("name"), "<font color=gray>" + type + "</font>");
        }
    }
}
