/*
 * Sets up a lexer with the VBScript token parsers and keyword classes and passes both to the base
 * Lexer.
 */
using System;

namespace ObnoDex.Development.Web.Lexing
{
public class VbScriptLexer: Lexer
{
public VbScriptLexer(string text, int textEndPosition, int position): 
	base(text, textEndPosition, position, FVbTokenParsers, FVbIdentifiers)
{
}

/// <summary>
/// The parsers are listed in the order they are given to the base lexer.
/// </summary>
static readonly TryParseToken[] FVbTokenParsers = new TryParseToken[]
{
	TryParseVbComment,
	TryParseVbString,
	TryParseNumber,
	TryParseVbDateTime
};

/// <summary>
/// "_" is matched case-sensitively as a symbol. Booleans, values and keywords ignore case, so
/// "TRUE" and "dim" are still recognised.
/// </summary>
static readonly IdentifierClassifier[] FVbIdentifiers = new []
{
	new IdentifierClassifier(TokenType.Symbol, StringComparison.InvariantCulture, "_"),
	new IdentifierClassifier(TokenType.Boolean, StringComparison.InvariantCultureIgnoreCase, "False True"),
	new IdentifierClassifier(TokenType.Value, StringComparison.InvariantCultureIgnoreCase, "Empty Nothing Null"),
	new IdentifierClassifier(TokenType.KeyWord, StringComparison.InvariantCultureIgnoreCase, 
		"Call Class Const Dim Do Loop Erase Execute ExecuteGlobal Exit " +
		"For Each Next Function End If Then Else ElseIf On Error Option Explicit Private " +
		"Property Get Let Set Public Randomize ReDim Rem " +
		"Select Case Stop Sub While Wend With Until " +
		"In To Step Resume GoTo " +
		"And Or Not Xor Eqv Imp Is Mod")
};
}
}
