/*
 * Holds settings bound from the Rhetos:ElasticSearch configuration section, with defaults for
 * query sizes, batch sizes, save wait time and shard and replica counts. Both pattern-analyzer
 * regexes default to PatternLowerCaseAnalyzer.DefaultRegexPattern.
 */
using Rhetos.Utilities;

namespace Rhetos.ElasticSearch
{
    [Options("Rhetos:ElasticSearch")]
    public class ElasticSearchOptions
    {
        /// <summary>
        /// When this is non-blank, EnvironmentProvider uses it as the environment name instead of
        /// deriving one from the connection string.
        /// </summary>
        public string EnvironmentOverride { get; set; }
        public string[] ServerUrls { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int DefaultQuerySize { get; set; } = 20;
        public int MaxQuerySize { get; set; } = 1000;
        public int IndexSaveWaitSeconds { get; set; } = 300;
        public int IndexRhetosBatchSize { get; set; } = 5000;
        public int IndexElasticBatchSize { get; set; } = 10000;
        public int NumberOfShards { get; set; } = 0;
        public int NumberOfReplicas { get; set; } = 0;
        public string PatternAnalyzerDataRegex { get; set; } = PatternLowerCaseAnalyzer.DefaultRegexPattern;
        public string PatternAnalyzerFilterRegex { get; set; } = PatternLowerCaseAnalyzer.DefaultRegexPattern;
    }
}
