/*
 * Turns a parsed query tree into the ECM API's expression types by recursing over conjunctions and
 * resolving each condition's field and operator names to server ids. Each condition costs two API
 * calls: one lists searchable field definitions by name and one lists operators for that field's
 * type. Nothing is cached between them, so a query with many conditions makes many sequential
 * requests. Failed lookups surface as SearchFieldNotFound or SearchOperatorNotFound.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PriraTor.ObjectiveEcmApi;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery
{
    public class ExpressionConverter
    {
        private EcmHttpClient _apiClient;

        public ExpressionConverter(EcmHttpClient api_client)
        {
            _apiClient = api_client;
        }

        /// <summary>
        /// Dispatches on the runtime type; null or any other IExpression implementation throws
        /// NotSupportedException.
        /// </summary>
        public async Task<PriraTor.ObjectiveEcmApi.IExpression> ConvertExpression(IExpression expression)
        {
            if (expression is ConditionExpression condition)
            {
                return await ConvertConditionExpression(condition).ConfigureAwait(false);
            }

            if (expression is ConjunctionExpression conjunction)
            {
                return await ConvertConjunctionExpression(conjunction).ConfigureAwait(false);
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Sub-expressions are converted one after another in their original order. A conjunction
        /// that ends up with more than one child is returned wrapped in a GroupingExpression, so a
        /// AND b becomes Grouping(And(a, b)); with one or zero children the bare conjunction is
        /// returned.
        /// </summary>
        public async Task<PriraTor.ObjectiveEcmApi.IExpression> ConvertConjunctionExpression(ConjunctionExpression conjunction)
        {
            var converted_conjunction = new PriraTor.ObjectiveEcmApi.ConjunctionExpression
            {
                Conjunction = LogicalOperatorConverter.ConvertToString(conjunction.Conjunction),
                Expressions = new System.Collections.Generic.List<ObjectiveEcmApi.IExpression>()
            };

            foreach (var sub_expression in conjunction.Expressions)
            {
                var converted_expression = await ConvertExpression(sub_expression).ConfigureAwait(false);
                converted_conjunction.Expressions.Add(converted_expression);
            }

            // Make sure we group sub-expressions correctly
            if (converted_conjunction.Expressions.Count > 1)
            {
                return new PriraTor.ObjectiveEcmApi.GroupingExpression
                {
                    Expression = converted_conjunction
                };
            }

            return converted_conjunction;
        }

        /// <summary>
        /// The field's definition id serves as the type id for the operator lookup, so the operator
        /// must be one defined for that field's type. The value is always sent typed as "string",
        /// whatever the field type.
        /// </summary>
        public async Task<PriraTor.ObjectiveEcmApi.ConditionExpression> ConvertConditionExpression(ConditionExpression condition)
        {
            var search_field = await GetSearchFieldByName(condition.Field).ConfigureAwait(false);
            var field_type = search_field.Definition.Id;

            var search_operator = await GetSearchOperatorByName(field_type, condition.Operator).ConfigureAwait(false);

            return new PriraTor.ObjectiveEcmApi.ConditionExpression
            {
                Field = new PriraTor.ObjectiveEcmApi.ExpressionField
                {
                    Name = condition.Field,
                    Id = search_field.Id
                },
                Operator = new ObjectiveEcmApi.Operator
                {
                    Label = condition.Operator,
                    Id = search_operator.Id
                },
                Value = new ExpressionValue
                {
                    Value = condition.Value,
                    Type = "string"
                }
            };
        }
        
        /// <summary>
        /// The list returned for the name filter is matched again here with a current-culture,
        /// case-insensitive comparison, and the first such match wins.
        /// </summary>
        private async Task<FieldView> GetSearchFieldByName(string field_name)
        {
            var field_options = new ListFieldDefinitionsOptions
            {
                Name = field_name,
                Searchable = true,
                Expand = new[] { "definition" }
            };

            var search_fields = await _apiClient.FieldDefinitions(field_options).ConfigureAwait(false);
            var search_field = search_fields.FirstOrDefault(
                f => string.Equals(f.Name, field_name, StringComparison.CurrentCultureIgnoreCase));

            if (search_field == null)
            {
                throw new SearchFieldNotFound(field_name);
            }

            return search_field;
        }

        private async Task<OperatorDefinition> GetSearchOperatorByName(string field_type_id, string operator_name)
        {
            var operator_options = new ListSearchOperatorsOptions
            {
                TypeId = field_type_id
            };

            var search_operators = await _apiClient.ListSearchOperators(operator_options)
                .ConfigureAwait(false);
            // Unlike the field lookup, operator labels are compared ordinally and
            // case-sensitively, so "Contains" does not match "contains".
            var search_operator = search_operators.FirstOrDefault(o =>
                string.Equals(o.Label, operator_name));

            if (search_operator == null)
            {
                throw new SearchOperatorNotFound(operator_name);
            }

            return search_operator;
        }

        /// <summary>
        /// Convenience entry point that creates a converter for a single call.
        /// </summary>
        public static Task<PriraTor.ObjectiveEcmApi.IExpression> Convert(EcmHttpClient api_client, IExpression expression)
        {
            var converter = new ExpressionConverter(api_client);
            return converter.ConvertExpression(expression);
        }
    }
}
