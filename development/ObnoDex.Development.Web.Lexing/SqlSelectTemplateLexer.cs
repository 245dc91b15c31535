/*
 * Supplies its MixedLexer base with a SQL lexer as the outer lexer and a VBScript lexer as the
 * inner lexer, through the two factory overrides.
 */
namespace ObnoDex.Development.Web.Lexing
{
/// <summary>
/// Компилятор (нарезатель) шаблонов, встроенных в VB-код.
/// </summary>
public class SqlSelectTemplateLexer: MixedLexer
{
	public SqlSelectTemplateLexer(string text, int textEndPosition, int position) : 
		base(text, textEndPosition, position)
	{
	}

	protected override Lexer CreateOuterLexer(string text, int textEndPosition, int position)
	{
		return new SqlLexer(text, textEndPosition, position);
	}

	protected override Lexer CreateInnerLexer(string text, int textEndPosition, int position)
	{
		return new VbScriptLexer(text, textEndPosition, position);
	}
}
}
