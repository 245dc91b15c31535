/*
 * Base for generators that turn a metadata class into an HTML code listing shown under Caption;
 * All holds the registered instances, here one WrappersCodeGenerator.
 */
using Sydaza.ObnoDex.Runtime;

namespace ObnoDex.Development.Web.ClassHtml.CodeGenerator
{
    public abstract class ClassCodeGenerator
    {
        public static readonly ClassCodeGenerator[] All = new ClassCodeGenerator[] {
            new WrappersCodeGenerator()
        };

        public readonly string Caption;

        public abstract string GenerateCode(MetadataClass cls);

        protected ClassCodeGenerator(string caption)
        {
            Caption = caption;
        }
    }
}
