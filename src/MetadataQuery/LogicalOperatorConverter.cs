/*
 * Maps LogicalOperator values to and from the lowercase words "and" and "or", used when parsing
 * query text and when building the API conjunction.
 */
using System;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery
{
    internal static class LogicalOperatorConverter
    {
        public const string AND = "and";
        public const string OR = "or";

        public static string ConvertToString(LogicalOperator input)
        {
            switch (input)
            {
                case LogicalOperator.And:
                    return AND;
                case LogicalOperator.Or:
                    return OR;
                default:
                    throw new ArgumentException(
                        string.Format("Logical operator {0} cannot be converted to string", input));
            }
        }

        /// <summary>
        /// Comparison defaults to current-culture ignore-case, so "AND" and "Or" are accepted; any
        /// other text, including null, raises ArgumentException, which the parser lets propagate
        /// when a word appears where an operator was expected.
        /// </summary>
        public static LogicalOperator ConvertFromString(string input, 
            StringComparison comparison_type = StringComparison.CurrentCultureIgnoreCase)
        {
            if (string.Equals(input, AND, comparison_type))
            {
                return LogicalOperator.And;
            }

            if (string.Equals(input, OR, comparison_type))
            {
                return LogicalOperator.Or;
            }

            throw new ArgumentException("String is not a logical operator: Value='" + input + "'");
        }
    }
}
