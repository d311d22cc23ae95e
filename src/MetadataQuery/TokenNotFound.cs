/*
 * Parse error raised when input ends where the named token was expected.
 */
using System;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery
{
    public class TokenNotFound : Exception
    {
        public TokenNotFound(string token_name)
            : base("Could not find " + token_name)
        { }
    }
}
