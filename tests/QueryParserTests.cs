/*
 * Checks that the metadata query parser gives "and" higher precedence than "or", keeps
 * parenthesised groups intact, unescapes doubled quotes, and throws a distinct exception for each
 * kind of malformed query.
 */
using System;
using PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery;
using Xunit;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Tests
{
    public class QueryParserTests
    {
        [Fact]
        public void AndBindsTighterThanOrAndGroupsKeepTheirOwn()
        {
            // Doubled quotes inside a quoted value stand for one quote; the tree expected is
            // or(and(a, b), group).
            var or = Assert.IsType<ConjunctionExpression>(QueryParser.Parse("a is \"1\" and b is \"2\" or (Title equals \"say \"\"hi\"\"\" or d is x)"));

            Assert.Equal(LogicalOperator.Or, or.Conjunction);
            var and = Assert.IsType<ConjunctionExpression>(or.Expressions[0]);
            Assert.Equal(LogicalOperator.And, and.Conjunction);
            Assert.Equal(new[] { "a", "b" }, new[] { ((ConditionExpression)and.Expressions[0]).Field, ((ConditionExpression)and.Expressions[1]).Field });
            var group = Assert.IsType<ConjunctionExpression>(or.Expressions[1]);
            Assert.Equal(LogicalOperator.Or, group.Conjunction);
            var quoted = Assert.IsType<ConditionExpression>(group.Expressions[0]);
            Assert.Equal("say \"hi\"", quoted.Value);
        }

        [Fact]
        public void MalformedQueriesAreRejected()
        {
            // Bare words like b are accepted as values but a bare number is not; a stray ")" or a
            // missing token each raise their own exception.
            Assert.Throws<InvalidToken>(() => QueryParser.Parse("a is \"1\")"));
            Assert.Throws<InvalidToken>(() => QueryParser.Parse("a is 5"));
            Assert.Throws<TokenNotFound>(() => QueryParser.Parse("a is"));
            Assert.Throws<TokenNotFound>(() => QueryParser.Parse("a is b and"));
            Assert.Throws<ArgumentException>(() => QueryParser.Parse("a is b xor c is d"));
        }
    }
}
