/*
 * Lexes text that mixes an outer language with code embedded in <% ... %> blocks. Parse first cuts
 * each block out of the text, lexing its body with a fresh inner lexer and recording where in the
 * remaining outer text the block stood. It then lexes the stripped outer text alone and splices
 * the embedded tokens back in at those offsets, splitting any outer token an embedding falls
 * inside. The outer lexer therefore never sees embedded code.
 */
using System.Collections.Generic;
using System.Text;

namespace ObnoDex.Development.Web.Lexing
{
    public abstract class MixedLexer : Lexer
    {
        public const string EmbeddingStart = "<%";
        public const string EmbeddingEnd = "%>";

        /// <summary>
        /// Position is an offset into the stripped outer text, equal to how much outer text came
        /// before the block, not into the original Text; EmbeddedTokens holds the opening marker
        /// token, the inner tokens and the closing marker token.
        /// </summary>
        public class Embedding
        {
            public readonly int Position;
            public readonly Token[] EmbeddedTokens;

            public Embedding(int position, Token[] embeddedTokens)
            {
                Position = position;
                EmbeddedTokens = embeddedTokens;
            }
        }

        protected abstract Lexer CreateOuterLexer(string text, int textEndPosition, int position);
        protected abstract Lexer CreateInnerLexer(string text, int textEndPosition, int position);

        /// <summary>
        /// No token parsers or classifiers are passed because Parse is overridden and the base
        /// scanning loop never runs here.
        /// </summary>
        protected MixedLexer(string text, int textEndPosition, int position)
                : base(text, textEndPosition, position, null, null)
        {
        }

        public override void Parse(ICollection<Token> tokens)
        {
            string text;
            Embedding[] embeddings;
            ExtractEmbeddings(out text, out embeddings);
            var sourceTokens = new List<Token>();
            // The outer lexer gets the stripped text, so its token offsets are in the same
            // coordinates as Embedding.Position.
            var outerLexer = CreateOuterLexer(text, text.Length, 0);
            outerLexer.Parse(sourceTokens);
            JoinEmbeddings(sourceTokens.ToArray(), embeddings, tokens);
        }

        private static void AddTokens(IEnumerable<Token> source, ICollection<Token> destination)
        {
            foreach (Token token in source)
                destination.Add(token);
        }

        private static IEnumerable<Embedding> CollectTokenEmbeddings(Token token, IEnumerable<Embedding> embeddings)
        {
            var result = new List<Embedding>();
            foreach (Embedding embedding in embeddings)
            {
                if (embedding.Position >= token.Start && embedding.Position < token.End)
                    result.Add(embedding);
            }
            return result;
        }

        private static void AddTokenSlice(ICollection<Token> tokens, Token token, int sliceStart, int sliceEnd)
        {
            tokens.Add(new Token(token.Type, token.SourceText, sliceStart, sliceEnd));
        }

        /// <summary>
        /// For each outer token, every embedding with Start &lt;= offset &lt; End is emitted in
        /// place: for a token spanning 0..7 with an embedding at 3, the output is slice 0..3, the
        /// embedded tokens, then slice 3..7. An embedding at a token's Start comes before the
        /// whole, unsplit token. Embeddings are expected in ascending order, as ExtractEmbeddings
        /// produces them. Matched embeddings are removed so that only unmatched ones, such as one
        /// at the very end of the outer text, are appended after all tokens.
        /// </summary>
        private static void JoinEmbeddings(IEnumerable<Token> source, IEnumerable<Embedding> orderedEmbeddings,
                                           ICollection<Token> tokens)
        {
            var embeddings = new List<Embedding>(orderedEmbeddings);
            foreach (Token token in source)
            {
                IEnumerable<Embedding> tokenEmbeddings = CollectTokenEmbeddings(token, embeddings);
                var position = token.Start;
                foreach (Embedding embedding in tokenEmbeddings)
                {
                    if (embedding.Position > position)
                        AddTokenSlice(tokens, token, position, embedding.Position);
                    AddTokens(embedding.EmbeddedTokens, tokens);
                    position = embedding.Position;
                    embeddings.Remove(embedding);
                }
                if (position == token.Start)
                    tokens.Add(token);
                else if (position < token.End)
                    AddTokenSlice(tokens, token, position, token.End);
            }
            foreach (Embedding embedding in embeddings)
                AddTokens(embedding.EmbeddedTokens, tokens);
        }

        /// <summary>
        /// Finds test at or after position; if it is absent, or would end past TextEndPosition,
        /// both outputs become TextEndPosition, which callers treat as not found.
        /// </summary>
        private void FindStartEnd(string test, int position, out int start, out int end)
        {
            start = Text.IndexOf(test, position);
            if (start >= 0 && start + test.Length <= TextEndPosition)
                end = start + test.Length;
            else
                start = end = TextEndPosition;
        }

        /// <summary>
        /// For "&lt;%= x %&gt;" the outer range covers the whole block and the inner range only " x
        /// ", because the '=' of an expression block is counted with the opening marker. A missing
        /// %&gt; makes the block run to the end of the text.
        /// </summary>
        private void FindNextEmbedding(out int outerStart, out int innerStart, out int innerEnd, out int outerEnd)
        {
            FindStartEnd(EmbeddingStart, Position, out outerStart, out innerStart);
            if (innerStart < TextEndPosition && Text[innerStart] == '=')
                innerStart++;
            FindStartEnd(EmbeddingEnd, innerStart, out innerEnd, out outerEnd);
        }

        /// <summary>
        /// Repeatedly copies outer text up to the next &lt;% and lexes the block body with a new
        /// inner lexer over just that substring, so inner token offsets are relative to the body.
        /// For "a&lt;%x%&gt;b" the outer text becomes "ab" with one embedding at offset 1 holding
        /// the &lt;% token, the tokens for x and the %&gt; token. The loop leaves Position at
        /// TextEndPosition.
        /// </summary>
        private void ExtractEmbeddings(out string source, out Embedding[] embeddings)
        {
            var sourceBuilder = new StringBuilder();
            var embeddingsList = new List<Embedding>();
            while (!EndOfText)
            {
                int outerStart, innerStart, innerEnd, outerEnd;
                FindNextEmbedding(out outerStart, out innerStart, out innerEnd, out outerEnd);
                sourceBuilder.Append(Text, Position, outerStart - Position);
                if (outerStart < TextEndPosition)
                {
                    var embeddedTokens = new List<Token>();
                    embeddedTokens.Add(new Token(TokenType.AspEmbedding, Text, outerStart, innerStart));
                    CreateInnerLexer(Text.Substring(innerStart, innerEnd - innerStart), innerEnd - innerStart, 0)
                            .Parse(embeddedTokens);
                    embeddedTokens.Add(new Token(TokenType.AspEmbedding, Text, innerEnd, outerEnd));
                    embeddingsList.Add(new Embedding(sourceBuilder.Length, embeddedTokens.ToArray()));
                }
                Position = outerEnd;
            }
            source = sourceBuilder.ToString();
            embeddings = embeddingsList.ToArray();
        }
    }
}
