/*
 * One parsed condition: field name, operator label and value as written in the query.
 */
namespace PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery
{
    public class ConditionExpression : IExpression
    {
        public string Field { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }
    }
}
