/*
 * Checks rules of the search library that need no running application: how free text becomes an
 * escaped query string, which sort parameters are refused, what the pattern analyzer keeps of a
 * filter value, and how the environment name that prefixes physical indices is derived from the
 * connection string or an override.
 */
using Rhetos.Dom.DefaultConcepts;
using Rhetos.Utilities;
using System;
using Xunit;

namespace Rhetos.ElasticSearch.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Each plain word gets a trailing * for prefix search. A quoted phrase stays exact, and an
        /// unclosed quote is closed. Characters such as / : \ + ( ~ are escaped with a backslash,
        /// and whitespace alone passes through unchanged.
        /// </summary>
        [Theory]
        [InlineData("ab  cd", "ab*  cd*")]
        [InlineData("ab \"c d\" e", "ab* \"c d\" e*")]
        [InlineData("ab \"c d", "ab* \"c d\"")]
        [InlineData("12/3 a:b", @"12\/3* a\:b*")]
        [InlineData(@"a\+b", @"a\\\+b*")]
        [InlineData("(a~ b", @"\(a\~* b*")]
        [InlineData(" ", " ")]
        public void QueryStringEscapesOperatorsAndMakesPrefixesAndPhrases(string text, string queryString)
        {
            Assert.Equal(queryString, text.ToQueryString());
        }

        /// <summary>
        /// Sort text is a property followed by asc or desc. An unknown direction fails, and so do
        /// trailing extra words or a property name the query type does not know.
        /// </summary>
        [Theory]
        [InlineData("Name up")]
        [InlineData("Name asc more")]
        [InlineData("Missing desc")]
        public void SortRefusesUnknownOrderAndProperty(string sort)
        {
            var exception = Assert.Throws<FrameworkException>(() => new ElasticQuery<ElasticSearchOptions>().Sort(sort));
            Assert.StartsWith($"Invalid sort parameter '{sort}'.", exception.Message);
        }

        [Fact]
        public void PatternAnalyzerKeepsOnlyTokensOfItsFilterRegex()
        {
            // Only tokens matching the filter pattern survive, joined by single spaces, and their
            // case is kept: AB-12/3-4, (x) yields AB, 12/3-4 and x, while the dash between AB and
            // 12, the comma and the parentheses fall away.
            Assert.Equal("AB 12/3-4 x", new PatternLowerCaseAnalyzer(new ElasticSearchOptions()).ParseFilter("AB-12/3-4, (x)"));
        }

        /// <summary>
        /// Without an override, the environment is server.database. Localhost becomes the machine
        /// name, a leading dash is trimmed, and spaces and slashes become dashes, so -db server
        /// with a/b gives db-server.a-b. An override is used exactly as given.
        /// </summary>
        [Theory]
        [InlineData("Data Source=localhost;Initial Catalog=Demo", null, "{machine}.Demo")]
        [InlineData("Data Source=-db server;Initial Catalog=a/b", null, "db-server.a-b")]
        [InlineData("Data Source=db;Initial Catalog=Demo", "test", "test")]
        public void EnvironmentNamesIndicesByDatabaseUnlessOverridden(string connectionString, string environmentOverride, string environment)
        {
            var provider = new EnvironmentProvider(new ElasticSearchOptions { EnvironmentOverride = environmentOverride }, new ConnectionString(connectionString));
            Assert.Equal(environment.Replace("{machine}", System.Environment.MachineName), provider.Environment);
        }
    }
}
