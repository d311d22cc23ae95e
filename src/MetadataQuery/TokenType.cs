/*
 * Token kinds for the metadata query: grouping marks, quoted and plain text.
 */
namespace PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery
{
    public enum TokenType
    {
        Undefined,
        StartGroup,
        EndGroup,
        QuotedText,
        Text
    }
}
