/*
 * Lexes ASP pages by supplying MixedLexer with an HTML lexer for the text outside <% %> blocks and
 * a VBScript lexer for the code inside them.
 */
namespace ObnoDex.Development.Web.Lexing
{
    public class AspLexer : MixedLexer
    {
        public AspLexer(string text, int textEndPosition, int position) :
            base(text, textEndPosition, position)
        { }

        protected override Lexer CreateOuterLexer(string text, int textEndPosition, int position)
        {
            return new HtmlLexer(text, textEndPosition, position);
        }

        protected override Lexer CreateInnerLexer(string text, int textEndPosition, int position)
        {
            return new VbScriptLexer(text, textEndPosition, position);
        }
    }
}
