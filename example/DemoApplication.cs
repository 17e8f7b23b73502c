using Autofac;
using Rhetos;
using Rhetos.Dom.DefaultConcepts;
using Rhetos.ElasticSearch;
using Rhetos.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Example
{
    /// <summary>
    /// The example application at run time: the container that the platform stand-in builds with
    /// AddElasticSearch, and the generated types used by their names, as the application's own code would.
    /// </summary>
    public class DemoApplication
    {
        public DemoApplication(RhetosBuild build, IDictionary<string, string> settings)
        {
            Build = build;
            Container = build.BuildContainer(settings, rhetos => rhetos.AddElasticSearch());
        }

        public RhetosBuild Build { get; }
        public IContainer Container { get; }
        public RhetosElasticClient Client => Container.Resolve<RhetosElasticClient>();

        /// <summary>
        /// An instance of the generated type, with the values of the anonymous object's properties.
        /// </summary>
        public dynamic New(string typeName, object values)
        {
            var type = Build.Assembly.GetType(typeName);
            var item = Activator.CreateInstance(type);
            foreach (var property in values.GetType().GetProperties())
                type.GetProperty(property.Name).SetValue(item, property.GetValue(values));
            return item;
        }

        public List<IEntity> Insert(string dataStructure, params object[] rows)
        {
            var items = rows.Select(row => (IEntity)New(dataStructure, row)).ToList();
            Container.Resolve<GenericRepositories>().GetGenericRepository(dataStructure).Insert(items);
            return items;
        }

        /// <summary>
        /// Runs the generated function or action with the given parameter values.
        /// </summary>
        public dynamic Execute(string dataStructure, object parameters)
        {
            var repository = Container.Resolve(Build.Assembly.GetType(dataStructure + "_Repository"));
            return repository.GetType().GetMethod("Execute").InvokeEx(repository, new[] { (object)New(dataStructure, parameters) });
        }
    }
}
