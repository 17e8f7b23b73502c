using Example;
using System;

namespace Rhetos.ElasticSearch.Tests
{
    /// <summary>
    /// The example's application, built once with the platform stand-in.
    /// </summary>
    public static class DemoApplication
    {
        private static readonly Lazy<RhetosBuild> _build = new Lazy<RhetosBuild>(() => RhetosBuild.Run(DemoModel.Concepts(), typeof(RhetosElasticClient).Assembly));

        public static RhetosBuild Build => _build.Value;
    }
}
