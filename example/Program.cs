using Rhetos;
using Rhetos.ElasticSearch;
using System;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var build = RhetosBuild.Run(DemoModel.Concepts(), typeof(RhetosElasticClient).Assembly);
            Console.WriteLine(build.GeneratedCode);
        }
    }
}
