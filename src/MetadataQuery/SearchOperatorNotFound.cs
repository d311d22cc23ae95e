/*
 * Raised by ExpressionConverter when no operator for the field's type has the query's label;
 * OperatorName keeps the label as written.
 */
using System;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery
{
    public class SearchOperatorNotFound : Exception
    {
        public string OperatorName { get; }

        public SearchOperatorNotFound(string operator_name)
            : base("Could not find search operator '" + operator_name + "'")
        {
            OperatorName = operator_name;
        }
    }
}
