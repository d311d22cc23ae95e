/*
 * One token from QueryTokeniser: Text is the usable value, RawText the characters as written, and
 * CharPosition the zero-based index of its first character.
 */
namespace PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery
{
    public class TokenMatch
    {
        public TokenType Type { get; set; }
        public int CharPosition { get; set; }
        public string Text { get; set; }
        public string RawText { get; set; }

        public bool IsQuotedOrUnquotedString => Type == TokenType.QuotedText || Type == TokenType.Text;
    }
}
