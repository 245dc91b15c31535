/*
 * Holds a set of words that all map to one token type and are matched with a fixed string
 * comparison. Contains does a linear scan using that comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoDex.Development.Web.Lexing
{
    public class IdentifierClassifier
    {
        public readonly TokenType TokenType;
        public readonly StringComparison Comparison;
        public readonly string[] Identifiers;

        public IdentifierClassifier(TokenType tokenType, StringComparison comparison, string spaceSeparatedIdentifiers)
        {
            this.TokenType = tokenType;
            this.Identifiers = ParseIdentifiers(spaceSeparatedIdentifiers);
            this.Comparison = comparison;
        }

        public bool Contains(string test)
        {
            foreach (string identifier in Identifiers)
                if (String.Equals(test, identifier, Comparison))
                    return true;

            return false;
        }

        static string[] ParseIdentifiers(string spaceSeparatedIdentifiers)
        {
            // Runs of spaces produce empty pieces, which are dropped; "False  True" yields two
            // identifiers.
            List<string> result = new List<string>();

            foreach (string identifier in spaceSeparatedIdentifiers.Split(' '))
            {
                string normalizedIdentifier = identifier.Trim();
                if (!String.IsNullOrEmpty(normalizedIdentifier))
                    result.Add(normalizedIdentifier);
            }

            return result.ToArray();
        }
        
    }
}
