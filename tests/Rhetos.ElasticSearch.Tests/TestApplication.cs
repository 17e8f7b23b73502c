using ElasticSearchServer;
using Example;
using Rhetos.Dsl;
using System;
using System.Collections.Generic;

namespace Rhetos.ElasticSearch.Tests
{
    /// <summary>
    /// The example's application, built once with the platform stand-in, and the Elasticsearch stand-in node
    /// that its tests share.
    /// </summary>
    public static class TestApplication
    {
        private static readonly Lazy<RhetosBuild> _build = new Lazy<RhetosBuild>(() => Build(DemoModel.Concepts()));
        private static readonly Lazy<ElasticSearchNode> _node = new Lazy<ElasticSearchNode>(() => new ElasticSearchNode(ElasticSearchNode.FreePort()));

        public static RhetosBuild Demo => _build.Value;

        public static RhetosBuild Build(IEnumerable<IConceptInfo> concepts) => RhetosBuild.Run(concepts, typeof(RhetosElasticClient).Assembly);

        /// <summary>
        /// The application on its own in-memory data, with its own indices (its own environment name).
        /// </summary>
        public static DemoApplication Start(RhetosBuild build = null) => new DemoApplication(build ?? Demo, new Dictionary<string, string>
        {
            ["Rhetos:ElasticSearch:ServerUrls:0"] = _node.Value.Url,
            ["Rhetos:ElasticSearch:EnvironmentOverride"] = "test-" + Guid.NewGuid(),
        });
    }
}
