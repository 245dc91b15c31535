/*
 * Renders a metadata class as an HTML-highlighted C# listing of an abstract wrapper class deriving
 * from ObnoDexObject, with one abstract get/set property per metadata property. GenerateCode walks
 * the class's properties and picks a name and a type string for each. It hands both to
 * GetPropertyHtml, which builds the declaration line. Ref, Def and Reserved wrap words in spans
 * carrying the CSS classes for identifiers and keywords. The listing sits inside a pre element, so
 * tabs and line breaks show as written.
 */
using System.Text;
using Sydaza.InDbs;
using Sydaza.ObnoDex.Runtime;

namespace ObnoDex.Development.Web.ClassHtml.CodeGenerator
{
    public class WrappersCodeGenerator: ClassCodeGenerator
    {
        public WrappersCodeGenerator()
            : base("ObnoDex.Wrappers")
        {
        }

        private static string Ref(string identifier)
        {
            return "<span class='code-identifier'>" + identifier + "</span>";
        }

        private static string Def(string identifier)
        {
            return "<span class='code-identifier'>" + identifier + "</span>";
        }

        private static string Reserved(string word)
        {
            return "<span class='code-keyword'>" + word + "</span>";
        }

        private static string GetPropertyTypeHtml(MetadataProperty property)
        {
            // A link whose association refers to more than one class gets the common
            // IObnoDexObject type; otherwise the single target class's namespace-qualified name is
            // used.
            if (property.IsLink)
            {
                MetadataAssociationRefList refs = property.Association.Refs;
                if (refs.Count > 1)
                {
                    return Ref("IObnoDexObject");
                }
                else
                {
                    MetadataClass cls = refs[0].RefClass;
                    return Ref(cls.TypeNamespace) + "." + Ref(cls.TypeName);
                }
            }
            else
            {
                // Only the meta-type bits are compared. Value types are written nullable (bool?,
                // int?, double?, decimal?, DateTime?), while byte[] and string are reference types
                // and stay as they are.
                switch (property.DataType & DataType.MetaTypeMask)
                {
                    case DataType.SchemaBinary: return Reserved("byte") + "[]";
                    case DataType.MetaBoolean: return Reserved("bool") + "?";
                    case DataType.MetaInteger: return Reserved("int") + "?";
                    case DataType.MetaDouble: return Reserved("double") + "?";
                    case DataType.MetaCurrency: return Reserved("decimal") + "?";
                    case DataType.MetaDateTime: return Ref("DateTime") + "?";
                    case DataType.MetaString:
                    case DataType.MetaText: return Reserved("string");
                }
            }

            // A data type not matched above is shown by its enum name rather than as a C# type.
            return property.DataType.ToString();
        }

        private static string GetClassRefHtml(MetadataClass refClass)
        {
            return Ref(refClass.TypeNamespace) + "." + Ref(refClass.TypeName);
        }
 
        /// <summary>
        /// With includeAttribute, an ObnoDexProperty attribute line quoting the metadata property
        /// name comes first and ends in \r\n. The declaration itself has no line end; the caller's
        /// AppendLine adds it.
        /// </summary>
        private static string GetPropertyHtml(MetadataProperty property, string name, string typeHtml, bool includeAttribute)
        {
            return "" +
                (includeAttribute ? "\t\t[" + Ref("ObnoDexProperty") + "(<span class='code-string'>\"" + property.Name + "\"</span>)]\r\n" : "") +
                "\t\t" + Reserved("public abstract") + " " + typeHtml + " " + Def(name) + " { " + Reserved("get") + "; " + Reserved("set") + "; }";
        }

        public override string GenerateCode(MetadataClass cls)
        {
            var html = new StringBuilder();
            html.AppendLine("<pre>");
 
            html.AppendLine("<span class=code-keyword>using</span> <span class=code-identifier>Sydaza</span>.<span class=code-identifier>ObnoDex</span>;");
            html.AppendLine();

            html.AppendLine("<span class=code-keyword>namespace</span> <span class=code-identifier>" + cls.TypeNamespace + "</span>");
            html.AppendLine("{");
            html.AppendLine("\t[<span class=code-identifier>ObnoDexClass</span>(<span class=code-string>\"" + cls.Name + "\"</span>)]");
            html.AppendLine("\t<span class=code-keyword>public abstract class</span> <span class=code-identifier>" + cls.TypeName + "</span>: <span class=code-identifier>ObnoDexObject</span>");
            html.AppendLine("\t{");
            foreach (MetadataProperty property in cls.Properties)
            {
                // Id properties get no wrapper member.
                if(property.IsId)
                {
                    // Skip
                }else
                if (property.IsLink)
                {
                    MetadataAssociationRefList refs = property.Association.Refs;
                    // A link to several classes is split into one typed property per target class,
                    // named TypeName plus the property name and tagged with the original metadata
                    // name. For example, a link Owner to Person and Company yields PersonOwner and
                    // CompanyOwner, both marked ObnoDexProperty("Owner").
                    if (refs.Count > 1)
                    {
                        foreach (MetadataAssociationRef item in refs)
                        {
                            var refClass = item.RefClass;

                            html.AppendLine(GetPropertyHtml(property, refClass.TypeName + property.Name, GetClassRefHtml(refClass), true));
                        }
                    }
                    else
                    {
                        // A single-target link keeps the metadata name and needs no attribute.
                        html.AppendLine(GetPropertyHtml(property, property.Name, GetClassRefHtml(refs[0].RefClass), false));
                    }
                }
                else
                {
                    // Non-link properties take their type from the data-type mapping in
                    // GetPropertyTypeHtml.
                    html.AppendLine(GetPropertyHtml(property, property.Name, GetPropertyTypeHtml(property), false));
                }
            }
            html.AppendLine("\t}");
            html.AppendLine("}");
            html.AppendLine("</pre>");
            return html.ToString();
        }
    }
}
