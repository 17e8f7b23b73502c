/*
 * Defines the pattern_lowercase analyzer: a pattern tokenizer built from the configured data
 * regex, which emits each whole match (group 0) as a token, followed by a lowercase filter.
 * ParseFilter applies the configured filter regex to search text, so the text breaks into tokens
 * in the same way as indexed data does, and joins those tokens with spaces.
 */
using Nest;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Rhetos.ElasticSearch
{
    public class PatternLowerCaseAnalyzer : ICustomElasticAnalyzer, IFilterParser
    {
        public const string AnalyzerName = "pattern_lowercase";
        /// <summary>
        /// Matches either a run of word characters or a digit-led token joined by "/", "-", "," or
        /// ".". For example, "12/05/2020" stays one token, while "a-b" becomes "a" and "b".
        /// </summary>
        public const string DefaultRegexPattern = @"\d\w*([/\-,\.]\d\w*)+|\w+";
        public string Name => AnalyzerName;
        public Func<CustomAnalyzerDescriptor, ICustomAnalyzer> Analyzer => descriptor => descriptor
                                                                                         .Tokenizer("pattern_lowercase_tokenizer")
                                                                                         .Filters("lowercase");

        public Func<TokenizersDescriptor, TokenizersDescriptor> Tokenizer { get; }

        private readonly string _filterRegex;

        public PatternLowerCaseAnalyzer(ElasticSearchOptions elasticSearchOptions)
        {
            Tokenizer = descriptor => descriptor
                                    .Pattern("pattern_lowercase_tokenizer",
                                             p => p
                                                    .Pattern(elasticSearchOptions.PatternAnalyzerDataRegex)
                                                    .Group(0));

            _filterRegex = elasticSearchOptions.PatternAnalyzerFilterRegex;
        }

        /// <summary>
        /// Leaves Tokenizer and the filter regex null.
        /// </summary>
        public PatternLowerCaseAnalyzer()
        {
        }

        /// <summary>
        /// Blank input is returned as it is. Otherwise only the matches are kept, in their original
        /// case, so "a-b, c" returns "a b c".
        /// </summary>
        public string ParseFilter(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
                return filter;

            var regex = new Regex(_filterRegex, RegexOptions.IgnoreCase);
            return string.Join(" ", regex.Matches(filter).Cast<Match>().Select(x => x.Value).ToList());
        }
    }
}
