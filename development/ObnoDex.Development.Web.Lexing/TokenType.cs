/*
 * Defines the shared token kinds, each paired with the CSS class used to style it. The class does
 * not override equality, so kinds are told apart by reference against these static instances.
 */
namespace ObnoDex.Development.Web.Lexing
{
    public class TokenType
    {
        public readonly string CssClassName;

        /// <summary>
        /// A new instance with the same CSS class name is still a distinct kind from the static
        /// one, because comparison is by reference.
        /// </summary>
        public TokenType(string cssClassName)
        {
            this.CssClassName = cssClassName;
        }

        /// <summary>
        /// Each name sets only the CSS class; two kinds could share a class and still differ.
        /// </summary>
        public static readonly TokenType WhiteSpaces = new TokenType("code-white-spaces");
        public static readonly TokenType NewLine = new TokenType("code-new-line");
        public static readonly TokenType KeyWord = new TokenType("code-keyword");
        public static readonly TokenType Identifier = new TokenType("code-identifier");
        public static readonly TokenType Symbol = new TokenType("code-symbol");
        public static readonly TokenType Value = new TokenType("code-value");
        public static readonly TokenType String = new TokenType("code-string");
        public static readonly TokenType Number = new TokenType("code-number");
        public static readonly TokenType Boolean = new TokenType("code-boolean");
        public static readonly TokenType DateTime = new TokenType("code-date-time");
        public static readonly TokenType Comment = new TokenType("code-comment");
        public static readonly TokenType HtmlElementName = new TokenType("code-html-element-name");
        public static readonly TokenType HtmlAttributeName = new TokenType("code-html-attribute-name");
        public static readonly TokenType HtmlAttributeValue = new TokenType("code-html-attribute-value");
        public static readonly TokenType HtmlEntity = new TokenType("code-html-entity");
        public static readonly TokenType HtmlText = new TokenType("code-html-text");
        public static readonly TokenType AspEmbedding = new TokenType("code-asp-embedding");
    }
}
