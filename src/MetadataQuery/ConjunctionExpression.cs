/*
 * Parsed AND or OR node whose children are conditions or further conjunctions.
 */
using System.Collections.Generic;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery
{
    public class ConjunctionExpression : IExpression
    {
        public LogicalOperator Conjunction { get; set; }
        public List<IExpression> Expressions { get; set; }
    }
}
