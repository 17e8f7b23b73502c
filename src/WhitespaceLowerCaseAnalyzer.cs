/*
 * Describes the whitespace_lowercase analyzer: Elasticsearch's built-in whitespace tokenizer
 * followed by the lowercase filter. Tokenizer is null because the built-in tokenizer needs no
 * custom definition.
 */
using Nest;
using System;

namespace Rhetos.ElasticSearch
{
    public class WhitespaceLowerCaseAnalyzer : ICustomElasticAnalyzer
    {
        public const string AnalyzerName = "whitespace_lowercase";
        public string Name => AnalyzerName;
        public Func<CustomAnalyzerDescriptor, ICustomAnalyzer> Analyzer => descriptor => descriptor
                                                                                         .Tokenizer("whitespace")
                                                                                         .Filters("lowercase");
        public Func<TokenizersDescriptor, TokenizersDescriptor> Tokenizer => null;
    }
}
