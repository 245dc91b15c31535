/*
 * Turns source text into highlighted HTML: a lexer chosen for the language splits the code into
 * tokens, and Format wraps each token in a span whose class is its token type's CSS class name,
 * all inside one pre block. The Format*Code helpers pick the lexer for VBScript, ASP, SQL select
 * templates or HTML and lex the whole string from position zero.
 */
using System.Collections.Generic;
using System.Text;
using ObnoDex.Development.Web.ClassHtml;

namespace ObnoDex.Development.Web.Lexing
{
    public class CodeFormatter
    {
        public static void ToHtml(string text, StringBuilder html)
        {
            html.Append(HtmlBuilder.ToHtml(text));
        }

        public static string Format(IEnumerable<Token> tokens)
        {
            var html = new StringBuilder();
            html.Append("<pre>");
            foreach (Token token in tokens)
            {
                // Whitespace tokens are written bare with each tab widened to two spaces; every
                // other token is passed through HtmlBuilder.ToHtml before being written.
                if (token.Type == TokenType.WhiteSpaces)
                    html.Append(token.ToString().Replace("\t", "  "));
                else
                {
                    html.Append("<span class=").Append(token.Type.CssClassName).Append(">");
                    ToHtml(token.ToString(), html);
                    html.Append("</span>");
                }
            }
            html.Append("</pre>");
            return html.ToString();
        }

        public static string FormatCode(string code, Lexer lexer)
        {
            var tokens = new List<Token>();
            // The code argument is not read here; the lexer already holds the text it was
            // constructed with.
            lexer.Parse(tokens);
            return Format(tokens);
        }

        public static string FormatVbScriptCode(string code)
        {
            return FormatCode(code, new VbScriptLexer(code, code.Length, 0));
        }

        public static string FormatAspCode(string code)
        {
            return FormatCode(code, new AspLexer(code, code.Length, 0));
        }

        public static string FormatSqlSelectTemplateCode(string code)
        {
            return FormatCode(code, new SqlSelectTemplateLexer(code, code.Length, 0));
        }

        public static string FormatHtmlCode(string code)
        {
            return FormatCode(code, new HtmlLexer(code, code.Length, 0));
        }
    }
}
