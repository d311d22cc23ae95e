namespace PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery
{
    /// <summary>
    /// A node of the parsed metadata query: a condition or a conjunction of nodes.
    /// </summary>
    public interface IExpression
    {
    }
}
