/*
 * Recursive-descent parser turning query text into a tree of ConditionExpression and
 * ConjunctionExpression nodes, reading tokens from QueryTokeniser with one token of lookahead. A
 * query is one or more conditions or parenthesised groups joined by and/or, where a condition is
 * exactly three string tokens: field, operator, value. ReadConditions handles a sequence,
 * ReadConditionOrGroup picks the branch from the peeked token, and ReadGroup recurses back into
 * ReadConditions, then consumes the closing parenthesis itself. Input ending early raises
 * TokenNotFound, and a wrong token raises InvalidToken.
 */
using System.Collections.Generic;
using System.IO;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery
{
    public static class QueryParser
    {
        public static IExpression Parse(string query)
        {
            using (var text_reader = new StringReader(query))
            {
                var tokeniser = new QueryTokeniser(text_reader);
                var conditions = ReadConditions(tokeniser);
                
                // ReadConditions stops at the first token that cannot continue a sequence, such as
                // a stray ')', so any token left over means the query did not end cleanly.
                var next_token = tokeniser.Peek();
                if (next_token != null)
                {
                    throw new InvalidToken(next_token, "end of query");
                }

                return conditions;
            }
        }

        /// <summary>
        /// Consumes '(' then an inner sequence then ')'. The group adds no node of its own, so "(a
        /// x 1)" yields the same tree as "a x 1", and brackets only change how precedence groups
        /// the result.
        /// </summary>
        private static IExpression ReadGroup(QueryTokeniser query_reader)
        {
            TokenMatch token = query_reader.Read() ?? throw new TokenNotFound("open parenthesis for group");
            if (token.Type != TokenType.StartGroup)
            {
                throw new InvalidToken(token, "open parenthesis for group");
            }

            IExpression group_expression = ReadConditions(query_reader);

            token = query_reader.Read() ?? throw new TokenNotFound("close parenthesis for group");
            if (token.Type != TokenType.EndGroup)
            {
                throw new InvalidToken(token, "close parenthesis for group");
            }

            return group_expression;
        }

        /// <summary>
        /// Keeps a list of AND-lists: each "or" starts a new inner list and each "and" keeps adding
        /// to the current one. Example: "a x 1 or b x 2 and c x 3" gives [[A], [B, C]], which
        /// becomes Or(A, And(B, C)). Lists of one item are unwrapped, and a single remaining item
        /// is returned without an OR wrapper.
        /// </summary>
        private static IExpression ReadConditions(QueryTokeniser query_reader)
        {
            var conjunctions = new List<List<IExpression>>();
            List<IExpression> current_conjunction = new List<IExpression>();
            conjunctions.Add(current_conjunction);

            // OR has a lower precedence than AND, where Expr1 AND Expr2 OR Expr3
            // would result in an expression tree with a top-level OR conjunction
            // consisting of Expr1 AND Expr2, then Expr3. Therefore, we need to capture
            // AND conjunctions and ORs when reading from the query
            
            TokenMatch next_token = null;
            // The loop continues while the peeked token can start a condition or group; without an
            // operator only '(' can qualify, and that group joins the current AND list.
            do
            {
                var condition_or_group = ReadConditionOrGroup(query_reader);
                current_conjunction.Add(condition_or_group);

                next_token = query_reader.Peek();
                // After a condition or group, any string token is taken as a logical operator, so
                // a word other than "and" or "or" fails in LogicalOperatorConverter rather than
                // here.
                if (next_token != null && next_token.IsQuotedOrUnquotedString)
                {
                    var conjunction = ReadLogicalOperator(query_reader);
                    
                    if (conjunction == LogicalOperator.Or)
                    {
                        // Create an OR conjunction
                        current_conjunction = new List<IExpression>();
                        conjunctions.Add(current_conjunction);
                    }
                    
                    // Lookahead to make sure the conjunction isn't at the end of the list
                    next_token = query_reader.Peek();
                    if (next_token == null)
                    {
                        throw new TokenNotFound("condition expression");
                    }

                    if (!IsStartOfConditionOrGroup(next_token))
                    {
                        throw new InvalidToken(next_token, "condition expression");
                    }
                }
            } while (next_token != null && IsStartOfConditionOrGroup(next_token));

            var final_conjunctions = new List<IExpression>();
            foreach (var conjunction_list in conjunctions)
            {
                if (conjunction_list.Count == 1)
                {
                    final_conjunctions.Add(conjunction_list[0]);
                }
                else
                {
                    // create AND conjunction
                    final_conjunctions.Add(new ConjunctionExpression
                    {
                        Conjunction = LogicalOperator.And,
                        Expressions = conjunction_list
                    });
                }
            }

            if (final_conjunctions.Count == 1)
            {
                return final_conjunctions[0];
            }
            else
            // create OR conjunction
            {
                return new ConjunctionExpression
                {
                    Conjunction = LogicalOperator.Or,
                    Expressions = final_conjunctions
                };
            }
        }

        private static bool IsStartOfConditionOrGroup(TokenMatch token)
        {
            return token.Type == TokenType.StartGroup 
                || token.Type == TokenType.QuotedText 
                || token.Type == TokenType.Text;
        }

        /// <summary>
        /// Peeks rather than reads so the chosen branch consumes the token itself; a ')' or an
        /// undefined character here raises InvalidToken.
        /// </summary>
        private static IExpression ReadConditionOrGroup(QueryTokeniser query_reader)
        {
            var token = query_reader.Peek() ?? throw new TokenNotFound("condition expression");

            switch (token.Type)
            {
                case TokenType.StartGroup:
                    return ReadGroup(query_reader);
                case TokenType.QuotedText:
                case TokenType.Text:
                    return ReadCondition(query_reader);
                default:
                    throw new InvalidToken(token, "condition expression");
            }
        }

        /// <summary>
        /// Each of the three parts may be quoted or unquoted; quoting is needed for parts that
        /// contain spaces or do not start with a letter, as in Title "=" "Annual report".
        /// </summary>
        private static ConditionExpression ReadCondition(QueryTokeniser query_reader)
        {
            TokenMatch token = query_reader.Read() ?? throw new TokenNotFound("search field");
            if (!token.IsQuotedOrUnquotedString)
            {
                throw new InvalidToken(token, "search field");
            }
            string field = token.Text;

            token = query_reader.Read() ?? throw new TokenNotFound("search operator");
            if (!token.IsQuotedOrUnquotedString)
            {
                throw new InvalidToken(token, "search operator");
            }
            string _operator = token.Text;

            token = query_reader.Read() ?? throw new TokenNotFound("search value");
            if (!token.IsQuotedOrUnquotedString)
            {
                throw new InvalidToken(token, "search value");
            }
            string value = token.Text;

            return new ConditionExpression
            {
                Field = field,
                Operator = _operator,
                Value = value
            };
        }

        private static LogicalOperator ReadLogicalOperator(QueryTokeniser query_reader)
        {
            TokenMatch token = query_reader.Read() ?? throw new TokenNotFound("logical operator");
            if (!token.IsQuotedOrUnquotedString)
            {
                throw new InvalidToken(token, "logical operator");
            }

            return LogicalOperatorConverter.ConvertFromString(token.Text);
        }
    }
}
