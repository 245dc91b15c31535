/*
 * Splits HTML into tokens for comments, entities, tags, attributes and text, without the generic
 * token parsers or identifier classes that the base lexer accepts. Parse repeatedly tries the
 * markup forms in a fixed order and falls back to a run of plain text.
 */
using System;
using System.Collections.Generic;

namespace ObnoDex.Development.Web.Lexing
{
public class HtmlLexer: Lexer
{
public HtmlLexer(string text, int textEndPosition, int position): 
	base(text, textEndPosition, position, null, null)
{
}

static bool CharIsNotMarkupStart(char c)
{
	return c != '<' && c != '&';
}

static bool CharIsEntityName(char c)
{
	return c == '#' || Char.IsLetterOrDigit(c);
}

bool TryParseEntity(ICollection<Token> tokens)
{
	int start = Position;
	// "&amp;" becomes one entity token. The semicolon is consumed only if present, so "&x" is also
	// an entity.
	if (!Pass('&'))
		return false;
	PassWhile(CharIsEntityName);
	Pass(';');
	AddToken(tokens, TokenType.HtmlEntity, start);
	return true;
}

public override void Parse(ICollection<Token> tokens)
{
	// The order matters. Comments must be tried before tags because "<!--" starts with '<', and
	// closing tags must be tried before opening tags because "</" also starts with '<'. Text runs
	// stop at the next '<' or '&'.
	while (!EndOfText)
		if (TryParseHtmlComment(tokens))
			continue;
		else if (TryParseEntity(tokens))
			continue;
		else if (TryParseClosingTag(tokens))
			continue;
		else if (TryParseOpeningTag(tokens))
			continue;
		else
			TryParseWhile(tokens, CharIsNotMarkupStart, TokenType.HtmlText);
}

bool TryParseHtmlComment(ICollection<Token> tokens)
{
	int start = Position;
	if (PassHtmlComment())
	{
		AddToken(tokens, TokenType.Comment, start);
		return true;
	}
	else
		return false;
}

bool TryParseClosingTag(ICollection<Token> tokens)
{
	if (!TryParse(tokens, "</", StringComparison.InvariantCulture, TokenType.Symbol))
		return false;

	TryParseWhiteSpaces(tokens);
	TryParseIdentifier(tokens, TokenType.HtmlElementName);
	TryParseWhiteSpaces(tokens);
	TryParse(tokens, ">", StringComparison.InvariantCulture, TokenType.Symbol);
	return true;
}

static bool CharIsAttributeValue(char c)
{
	return !Char.IsWhiteSpace(c) && c != '>';
}

bool TryParseOpeningTag(ICollection<Token> tokens)
{
	int start;
	if (!TryParse(tokens, "<", StringComparison.InvariantCulture, TokenType.Symbol))
		return false;

	TryParseWhiteSpaces(tokens);
	TryParseIdentifier(tokens, TokenType.HtmlElementName);

	while (!EndOfText)
	{
		TryParseWhiteSpaces(tokens);
		if (EndOfText || TryParse(tokens, ">", StringComparison.InvariantCulture, TokenType.Symbol))
			break;

		if (TryParseIdentifier(tokens, TokenType.HtmlAttributeName))
		{
			TryParseWhiteSpaces(tokens);
			if (TryParse(tokens, "=", StringComparison.InvariantCulture, TokenType.Symbol))
			{
				start = Position;
				// A quoted value becomes one token. Otherwise the value runs to the next
				// whitespace or '>'.
				if (PassVbString())
					AddToken(tokens, TokenType.HtmlAttributeValue, start);
				else
				{
					TryParseWhiteSpaces(tokens);
					TryParseWhile(tokens, CharIsAttributeValue, TokenType.HtmlAttributeValue);
				}
			}
		}
		else
		{
			// Any other character, such as '/' in "<br/>", becomes a one-character symbol so the
			// loop always advances.
			Position++;
			AddToken(tokens, TokenType.Symbol, Position - 1);
		}
	}

	return true;
}

}
}
