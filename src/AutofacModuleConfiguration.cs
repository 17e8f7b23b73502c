/*
 * Registers both custom analyzers with Autofac as ICustomElasticAnalyzer singletons, and
 * PatternLowerCaseAnalyzer a second time under its own type, so it can also be resolved directly
 * as a separate singleton.
 */
using Autofac;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch
{
    [Export(typeof(Module))]
    public class AutofacModuleConfiguration : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<WhitespaceLowerCaseAnalyzer>().As<ICustomElasticAnalyzer>().SingleInstance();
            builder.RegisterType<PatternLowerCaseAnalyzer>().As<ICustomElasticAnalyzer>().SingleInstance();

            builder.RegisterType<PatternLowerCaseAnalyzer>().SingleInstance();

            base.Load(builder);
        }
    }
}
