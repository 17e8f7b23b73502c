/*
 * Adds the ElasticSearch services to a Rhetos host's Autofac container. Options are read from
 * configuration once and kept as a singleton, and RhetosElasticClient gets one instance per
 * lifetime scope. EnvironmentProvider is a singleton, so the environment name is computed once per
 * container.
 */
using Autofac;
using Rhetos.ElasticSearch;
using Rhetos.Utilities;

namespace Rhetos
{
    public static class RhetosElasticSearchStartupExtensions
    {
        /// <summary>
        /// Registers services needed by Rhetos ElasticSearch custom code.
        /// </summary>
        public static RhetosServiceCollectionBuilder AddElasticSearch(this RhetosServiceCollectionBuilder builder)
        {
            builder.ConfigureRhetosHost((serviceProvider, rhetosHostBuilder) => rhetosHostBuilder.ConfigureContainer(containerBuilder =>
            {
                containerBuilder.Register(context => context.Resolve<IConfiguration>().GetOptions<ElasticSearchOptions>()).SingleInstance();
                containerBuilder.RegisterType<RhetosElasticClient>().InstancePerLifetimeScope();
                containerBuilder.RegisterType<EnvironmentProvider>().SingleInstance();
            }));
            return builder;
        }
    }
}
