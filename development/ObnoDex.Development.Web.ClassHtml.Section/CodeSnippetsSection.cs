/*
 * Adds one row per generator in ClassCodeGenerator.All. The row's only cell is the generator's
 * caption, and its details block holds the HTML listing that GenerateCode produces for this class
 * when the row is created.
 */
using Sydaza.ObnoDex.Runtime;
using ObnoDex.Development.Web.ClassHtml.CodeGenerator;
using ObnoDex.Development.Web.Html;

namespace ObnoDex.Development.Web.ClassHtml.Section
{
    public class CodeSnippetsSection: ClassSection
    {
        public CodeSnippetsSection(ClassHtmlBuilder classBuilder):
            base(classBuilder, "Заготовки кода"
                 , null
                 , "snippet", CreateRows<ClassCodeGenerator>(classBuilder.Class, ClassCodeGenerator.All, CreateRow))
        {
        }

        private static Row CreateRow(MetadataClass cls, ClassCodeGenerator codeGenerator)
        {
            return new Row(
                    new [] { new Cell(codeGenerator.Caption) },
                    new[] { new Details(null, codeGenerator.GenerateCode(cls)) }
                );
        }

    }
}
