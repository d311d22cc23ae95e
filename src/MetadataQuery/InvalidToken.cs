/*
 * Parse error reporting the offending token's raw text, its zero-based character position and the
 * expected token.
 */
using System;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery
{
    public class InvalidToken : Exception
    {
        public InvalidToken(TokenMatch token, string expected_token)
            : base(string.Format("Invalid token {0} at character position {1}, expected {2}",
                token.RawText, token.CharPosition, expected_token))
        { }
    }
}
