/*
 * Marks a typed half-open span [Start, End) of a source string. ToString slices that span out of
 * SourceText.
 */
namespace ObnoDex.Development.Web.Lexing
{
public class Token
{
public readonly TokenType Type;
public readonly string SourceText;
public readonly int Start;
public readonly int End;

public Token(TokenType type, string sourceText, int start, int end)
{
	Type = type;
	SourceText = sourceText;
	Start = start;
	End = end;
}

public override string ToString()
{
	return SourceText.Substring(Start, End - Start);
}
}
}
