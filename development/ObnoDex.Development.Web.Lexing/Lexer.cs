/*
 * Base scanner that walks Text from Position up to TextEndPosition and appends Token objects, each
 * covering the range between a saved start and the current Position. Parse tries the configured
 * TokenParsers in array order, then a whitespace run, a line break and an identifier, and falls
 * back to a one-character Symbol token. The Pass methods are the building blocks: each tests the
 * text at Position, advances Position on a match and reports whether it matched. The TryParse
 * helpers wrap them by saving Position first and adding a token on success, and identifiers get
 * their type from the IdentifierClassifiers, where the first match wins.
 */
using System;
using System.Collections.Generic;

namespace ObnoDex.Development.Web.Lexing
{
    public class Lexer
    {
        /// <summary>
        /// TestChar classifies one character for Pass and PassWhile; PassToken is a parameterless
        /// matcher such as PassNumber; TryParseToken is a pluggable rule that adds its own token on
        /// a match and returns true.
        /// </summary>
        public delegate bool TestChar(char c);

        public delegate bool PassToken();

        public delegate bool TryParseToken(Lexer lexer, ICollection<Token> tokens);

        public readonly string Text;
        /// <summary>
        /// The scan stops at TextEndPosition instead of Text.Length, so a lexer can cover only a
        /// prefix of the string; the character tests check it before indexing Text.
        /// </summary>
        public readonly int TextEndPosition;
        /// <summary>
        /// Position is the lexer's only mutable state: Pass methods move it forward and tokens are
        /// cut between a saved position and it.
        /// </summary>
        public int Position;
        public readonly TryParseToken[] TokenParsers;
        public readonly IdentifierClassifier[] IdentifierClassifiers;

        public Lexer(string text, int textEndPosition, int position,
                     TryParseToken[] tokenParsers, IdentifierClassifier[] identifierClassifiers)
        {
            Text = text;
            TextEndPosition = textEndPosition;
            Position = position;
            TokenParsers = tokenParsers;
            IdentifierClassifiers = identifierClassifiers;
        }

        public bool EndOfText
        {
            get { return Position >= TextEndPosition; }
        }

        /// <summary>
        /// Order matters: custom parsers run first, so a rule such as a comment or string can claim
        /// characters that would otherwise split into whitespace, identifiers or symbols. A
        /// character nothing matches becomes a one-character Symbol token: in "a+b" the letters are
        /// identifiers and '+' takes this last step.
        /// </summary>
        public virtual void Parse(ICollection<Token> tokens)
        {
            while (!EndOfText)
            {
                if (TryUseTokenParsers(tokens))
                    continue;
                if (TryParseWhiteSpaces(tokens))
                    continue;
                if (TryParseNewLine(tokens))
                    continue;
                if (TryParseIdentifier(tokens))
                    continue;

                Position++;
                AddToken(tokens, TokenType.Symbol, Position - 1);
            }
        }

        private bool TryUseTokenParsers(ICollection<Token> tokens)
        {
            // A null TokenParsers array simply means there are no custom rules.
            if (TokenParsers != null)
                foreach (TryParseToken tryParseToken in TokenParsers)
                    if (tryParseToken(this, tokens))
                        return true;
            return false;
        }

        /// <summary>
        /// Classifiers are consulted in array order and the first that contains the word decides
        /// its type; with no match, or a null array, the word is a plain Identifier.
        /// </summary>
        private TokenType ClassifyIdentifier(string identifier)
        {
            if (IdentifierClassifiers != null)
                foreach (IdentifierClassifier keywordContainer in IdentifierClassifiers)
                    if (keywordContainer.Contains(identifier))
                        return keywordContainer.TokenType;
            return TokenType.Identifier;
        }

        /// <summary>
        /// The token spans tokenPosition up to the current Position, so callers save Position
        /// before passing and call this afterwards.
        /// </summary>
        public void AddToken(ICollection<Token> tokens, TokenType type, int tokenPosition)
        {
            tokens.Add(new Token(type, Text, tokenPosition, Position));
        }

        /// <summary>
        /// Consumes exactly one character when it equals c and the end has not been reached;
        /// otherwise Position is left as it was.
        /// </summary>
        public bool Pass(char c)
        {
            if (!(Position >= TextEndPosition || Text[Position] != c))
            {
                Position++;
                return true;
            }
            return false;
        }

        public bool Pass(TestChar test)
        {
            if (!(Position >= TextEndPosition || !test(Text[Position])))
            {
                Position++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Consumes the longest run of characters that satisfy test and reports whether at least
        /// one was taken.
        /// </summary>
        public bool PassWhile(TestChar test)
        {
            int position = Position;
            while (Pass(test))
            {
            }
            return position != Position;
        }

        /// <summary>
        /// Matches the whole of test at Position with the given comparison; if fewer than
        /// test.Length characters remain before TextEndPosition, it fails without comparing.
        /// </summary>
        public bool Pass(string test, StringComparison comparison)
        {
            if (Position + test.Length > TextEndPosition)
                return false;
            if (string.Compare(Text, Position, test, 0, test.Length, comparison) == 0)
            {
                Position += test.Length;
                if (Position >= TextEndPosition)
                    Position = TextEndPosition;
                return true;
            }
            return false;
        }

        public bool PassEnclosed(string left, string right, StringComparison comparison)
        {
            if (!Pass(left, comparison))
                return false;
            int start = Text.IndexOf(right, Position, comparison);
            if (start < 0)
                Position = TextEndPosition;
            else
            {
                Position = start + right.Length;
                if (Position >= TextEndPosition)
                    Position = TextEndPosition;
            }
            return true;
        }

        /// <summary>
        /// This and the two overloads below share one pattern: save Position, try to pass, and on
        /// success add a token of the given type covering what was consumed.
        /// </summary>
        protected bool TryParse(ICollection<Token> tokens, string test, StringComparison comparison, TokenType tokenType)
        {
            int position = Position;
            if (Pass(test, comparison))
            {
                AddToken(tokens, tokenType, position);
                return true;
            }
            return false;
        }

        protected bool TryParse(ICollection<Token> tokens, PassToken passToken, TokenType tokenType)
        {
            int position = Position;
            if (passToken())
            {
                AddToken(tokens, tokenType, position);
                return true;
            }
            return false;
        }

        protected bool TryParseWhile(ICollection<Token> tokens, TestChar testChar, TokenType tokenType)
        {
            int position = Position;
            if (PassWhile(testChar))
            {
                AddToken(tokens, tokenType, position);
                return true;
            }
            return false;
        }

        // white spaces and new line -->

        public bool PassWhiteSpaces()
        {
            return PassWhile(CharIsWhiteSpaceButNotNewLine);
        }

        /// <summary>
        /// Takes one line break, whether \r\n, \n\r, or a lone \r or \n; "\n\n" therefore yields
        /// two separate NewLine tokens.
        /// </summary>
        public bool PassNewLine()
        {
            if (Pass('\r'))
            {
                Pass('\n');
                return true;
            }
            if (Pass('\n'))
            {
                Pass('\r');
                return true;
            }
            return false;
        }

        protected bool TryParseWhiteSpaces(ICollection<Token> tokens)
        {
            return TryParse(tokens, PassWhiteSpaces, TokenType.WhiteSpaces);
        }

        protected bool TryParseNewLine(ICollection<Token> tokens)
        {
            return TryParse(tokens, PassNewLine, TokenType.NewLine);
        }

        /// <summary>
        /// Excludes \r and \n so that line breaks become NewLine tokens instead of merging into a
        /// whitespace run.
        /// </summary>
        private static bool CharIsWhiteSpaceButNotNewLine(char c)
        {
            return c != '\r' && c != '\n' && Char.IsWhiteSpace(c);
        }

        // white spaces and new line --<

        // VB.NET DateTime -->

        private static bool CharIsNotPoundSign(char c)
        {
            return c != '#';
        }

        /// <summary>
        /// A date literal runs from '#' to the next '#'; if no closing '#' follows, the rest of the
        /// text is taken and the call still succeeds.
        /// </summary>
        public bool PassVbDateTime()
        {
            if (!Pass('#'))
                return false;
            PassWhile(CharIsNotPoundSign);
            Pass('#');
            return true;
        }

        /// <summary>
        /// These static wrappers, like TryParseNumber below, have the TryParseToken signature so
        /// language lexers can list them in TokenParsers.
        /// </summary>
        public static bool TryParseVbDateTime(Lexer lexer, ICollection<Token> tokens)
        {
            return lexer.TryParse(tokens, lexer.PassVbDateTime, TokenType.DateTime);
        }

        // VB.NET DateTime --<

        // Identifier -->

        public static bool IsIdentifierFirstChar(char c)
        {
            // char.IsLetter follows Unicode categories, so names written in Cyrillic or other
            // scripts count as identifiers too.
            return c == '_' || char.IsLetter(c);
        }

        public static bool IsIdentifierChar(char c)
        {
            return c == '_' || char.IsLetterOrDigit(c);
        }

        public bool PassIdentifier()
        {
            if (!Pass(IsIdentifierFirstChar))
                return false;
            PassWhile(IsIdentifierChar);
            return true;
        }

        /// <summary>
        /// The matched word is classified before the token is added; the overload below skips
        /// classification and uses the type it is given.
        /// </summary>
        protected bool TryParseIdentifier(ICollection<Token> tokens)
        {
            var position = Position;
            if (PassIdentifier())
            {
                AddToken(tokens, ClassifyIdentifier(Text.Substring(position, Position - position)), position);
                return true;
            }
            return false;
        }

        protected bool TryParseIdentifier(ICollection<Token> tokens, TokenType tokenType)
        {
            return TryParse(tokens, PassIdentifier, tokenType);
        }

        // Identifier --<

        // Number -->

        private static bool CharIsNumberExponentPartPrefix(char c)
        {
            return c == 'e' || c == 'E';
        }

        private static bool CharIsPlusOrMinusSign(char c)
        {
            return c == '+' || c == '-';
        }

        /// <summary>
        /// Accepts digits, an optional fraction and an optional signed exponent, so "12.5e-3" is
        /// one token. Only the first digit is required, so "1." and "2e" also end as single number
        /// tokens, while ".5" does not start a number and its dot becomes a symbol.
        /// </summary>
        public bool PassNumber()
        {
            if (!Pass(char.IsDigit))
                return false;
            PassWhile(char.IsDigit);
            if (Pass('.')) PassWhile(char.IsDigit);
            if (Pass(CharIsNumberExponentPartPrefix))
            {
                Pass(CharIsPlusOrMinusSign);
                PassWhile(char.IsDigit);
            }
            return true;
        }

        public static bool TryParseNumber(Lexer lexer, ICollection<Token> tokens)
        {
            return lexer.TryParse(tokens, lexer.PassNumber, TokenType.Number);
        }

        // Number --<

        // String -->

        public bool PassVbString()
        {
            if (!Pass('"'))
                return false;
            while (Position < TextEndPosition)
            {
                if (Pass('"'))
                {
                    if (Position >= TextEndPosition || Text[Position] != '"')
                        break;
                }
                Position++;
            }
            return true;
        }

        /// <summary>
        /// A backslash skips the character after it, so \" does not close the string; an
        /// unterminated string also runs to TextEndPosition.
        /// </summary>
        public bool PassCString()
        {
            if (!Pass('"'))
                return false;
            while (Position < TextEndPosition)
            {
                if (Pass('"'))
                    break;
                if (Text[Position] == '\\' && Position + 1 < TextEndPosition)
                    Position++;
                Position++;
            }
            return true;
        }

        /// <summary>
        /// With a leading '@' the verbatim form uses the doubled-quote rule of PassVbString, and if
        /// no quote follows the '@', Position is restored so that other rules can take the '@'.
        /// Without '@' the backslash-escape form applies.
        /// </summary>
        public bool PassCSharpString()
        {
            var initialPosition = Position;
            if (Pass('@'))
            {
                if (PassVbString())
                    return true;
                Position = initialPosition;
                return false;
            }
            return PassCString();
        }

        protected static bool TryParseVbString(Lexer lexer, ICollection<Token> tokens)
        {
            return lexer.TryParse(tokens, lexer.PassVbString, TokenType.String);
        }

        // String --<

        // Comments -->

        private static bool CharIsNotNewLine(char c)
        {
            return c != '\r' && c != '\n';
        }

        /// <summary>
        /// The comment covers its start marker and everything up to, but not including, the line
        /// break, which is left for a NewLine token.
        /// </summary>
        public bool PassSingleLineComment(string commentStart)
        {
            if (!Pass(commentStart, StringComparison.InvariantCulture))
                return false;
            PassWhile(CharIsNotNewLine);
            return true;
        }

        public bool PassCSharpComment()
        {
            return PassSingleLineComment("//")
                   || PassEnclosed("/*", "*/", StringComparison.InvariantCulture);
        }

        public bool PassHtmlComment()
        {
            return PassEnclosed("<!--", "-->", StringComparison.InvariantCulture);
        }

        /// <summary>
        /// VBScript comments begin with an apostrophe; this rule builds its token directly and has
        /// the TryParseToken signature, so it can be listed in TokenParsers.
        /// </summary>
        public static bool TryParseVbComment(Lexer lexer, ICollection<Token> tokens)
        {
            var position = lexer.Position;
            if (lexer.PassSingleLineComment("'"))
            {
                lexer.AddToken(tokens, TokenType.Comment, position);
                return true;
            }
            return false;
        }

        // Comments --<
    }
}
