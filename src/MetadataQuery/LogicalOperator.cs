/*
 * The two ways the metadata query joins conditions: and, or.
 */
namespace PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery
{
    public enum LogicalOperator
    {
        And,
        Or
    }
}
