// Stand-in for the Rhetos platform's run-time types, written from the plug-in's callers; not the platform
// itself.
using Autofac;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Rhetos
{
    public class FrameworkException : Exception
    {
        public FrameworkException(string message) : base(message)
        {
        }
    }

    public class UserException : Exception
    {
        public UserException(string message) : base(message)
        {
        }
    }

    public interface IRhetosHostBuilder
    {
        IRhetosHostBuilder ConfigureContainer(Action<ContainerBuilder> configure);
    }

    /// <summary>
    /// Collects the application's host configuration; RhetosBuild.BuildContainer applies it.
    /// </summary>
    public class RhetosServiceCollectionBuilder
    {
        private readonly List<Action<IServiceProvider, IRhetosHostBuilder>> _configureHost = new List<Action<IServiceProvider, IRhetosHostBuilder>>();

        public RhetosServiceCollectionBuilder ConfigureRhetosHost(Action<IServiceProvider, IRhetosHostBuilder> configure)
        {
            _configureHost.Add(configure);
            return this;
        }

        internal void Configure(ContainerBuilder builder)
        {
            // In this stub each host callback gets null as its IServiceProvider, unlike Rhetos,
            // which passes the application's service provider.
            foreach (var configure in _configureHost)
                configure(null, new HostBuilder(builder));
        }

        private class HostBuilder : IRhetosHostBuilder
        {
            private readonly ContainerBuilder _builder;

            public HostBuilder(ContainerBuilder builder)
            {
                _builder = builder;
            }

            public IRhetosHostBuilder ConfigureContainer(Action<ContainerBuilder> configure)
            {
                configure(_builder);
                return this;
            }
        }
    }
}

namespace Rhetos.Utilities
{
    [AttributeUsage(AttributeTargets.Class)]
    public class OptionsAttribute : Attribute
    {
        public OptionsAttribute(string configurationPath)
        {
            ConfigurationPath = configurationPath;
        }

        public string ConfigurationPath { get; }
    }

    public interface IConfiguration
    {
        T GetOptions<T>() where T : class, new();
    }

    public class Configuration : IConfiguration
    {
        private readonly IConfigurationRoot _configuration;

        public Configuration(IConfigurationRoot configuration)
        {
            _configuration = configuration;
        }

        public T GetOptions<T>() where T : class, new()
        {
            return _configuration.GetSection(typeof(T).GetCustomAttribute<OptionsAttribute>().ConfigurationPath).Get<T>() ?? new T();
        }
    }

    public class ConnectionString
    {
        private readonly string _value;

        public ConnectionString(string value)
        {
            _value = value;
        }

        public static explicit operator string(ConnectionString connectionString) => connectionString._value;
    }

    public static class Graph
    {
        /// <summary>
        /// Sorts the list in place by the position of each item's key in the given order.
        /// </summary>
        public static void SortByGivenOrder<T, TKey>(List<T> list, IEnumerable<TKey> order, Func<T, TKey> key)
        {
            var positions = order.Distinct().Select((orderKey, position) => (orderKey, position)).ToDictionary(item => item.orderKey, item => item.position);
            list.Sort((a, b) => positions[key(a)].CompareTo(positions[key(b)]));
        }
    }

    public interface ISqlExecuter
    {
        void ExecuteSql(IEnumerable<string> commands);
    }

    public static class MethodInfoExtensions
    {
        /// <summary>
        /// Invokes the method and throws the exception that the method threw.
        /// </summary>
        public static object InvokeEx(this MethodInfo method, object target, object[] parameters)
        {
            try
            {
                return method.Invoke(target, parameters);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}

namespace Rhetos.Logging
{
    public interface ILogProvider
    {
        ILogger GetLogger(string eventName);
    }

    public interface ILogger
    {
        void Write(string level, string message);
    }

    public static class LoggerHelper
    {
        public static void Trace(ILogger logger, string message) => logger.Write("Trace", message);
        public static void Info(ILogger logger, string message) => logger.Write("Info", message);
        public static void Error(ILogger logger, string message) => logger.Write("Error", message);
    }

    public class ConsoleLogProvider : ILogProvider
    {
        public ILogger GetLogger(string eventName) => new ConsoleLogger(eventName);

        private class ConsoleLogger : ILogger
        {
            private readonly string _eventName;

            public ConsoleLogger(string eventName)
            {
                _eventName = eventName;
            }

            public void Write(string level, string message) => Console.WriteLine($"[{level}] {_eventName}: {message}");
        }
    }
}

namespace Rhetos.Dom
{
    public interface IDomainObjectModel
    {
        Type GetType(string name);
    }

    public class DomainObjectModel : IDomainObjectModel
    {
        private readonly Assembly _assembly;

        public DomainObjectModel(Assembly assembly)
        {
            _assembly = assembly;
        }

        public Type GetType(string name) => _assembly.GetType(name);
    }
}

namespace Rhetos.Dom.DefaultConcepts
{
    public interface IEntity
    {
        Guid ID { get; set; }
    }

    public static class QueryableExtensions
    {
        /// <summary>
        /// The rows as plain objects; the stand-in's rows already are the generated classes.
        /// </summary>
        public static IQueryable<T> ToSimple<T>(this IQueryable<T> query) => query;
    }

    public class FilterAll
    {
    }

    public class FilterCriteria
    {
        public string Property { get; set; }
        public string Operation { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// In-memory rows of every data structure, by its full name.
    /// </summary>
    public class GenericRepositories
    {
        private readonly Dictionary<string, List<object>> _rows = new Dictionary<string, List<object>>();

        public GenericRepository<IEntity> GetGenericRepository(string entityName) => GetGenericRepository<IEntity>(entityName);

        public GenericRepository<T> GetGenericRepository<T>(string entityName) where T : class, IEntity => new GenericRepository<T>(Rows(entityName));

        internal List<object> Rows(string entityName)
        {
            lock (_rows)
            {
                if (!_rows.TryGetValue(entityName, out var rows))
                    _rows.Add(entityName, rows = new List<object>());
                return rows;
            }
        }
    }

    public class GenericRepository<T> where T : class, IEntity
    {
        private readonly List<object> _rows;

        internal GenericRepository(List<object> rows)
        {
            _rows = rows;
        }

        private IQueryable<T> All()
        {
            // Each query here runs over a copy of the rows taken when Query is called, unlike
            // Rhetos, whose repository queries read the database when they are enumerated.
            lock (_rows)
                return _rows.Cast<T>().ToList().AsQueryable();
        }

        private IQueryable<T> ByIds(IEnumerable ids)
        {
            var set = ids.Cast<Guid>().ToHashSet();
            return All().Where(item => set.Contains(item.ID));
        }

        public IQueryable<T> Query(object filter)
        {
            // This stub reads only these filter kinds and throws FrameworkException on any other,
            // while Rhetos's repository also takes filter parameter classes and other
            // FilterCriteria operations.
            return filter switch
            {
                null or FilterAll => All(),
                FilterCriteria { Property: "ID" } criteria when criteria.Operation.Equals("IN", StringComparison.OrdinalIgnoreCase) => ByIds((IEnumerable)criteria.Value),
                IEnumerable<Guid> ids => ByIds(ids),
                Expression<Func<T, bool>> expression => Query(expression),
                _ => throw new FrameworkException($"The stand-in repository does not filter by {filter.GetType()}."),
            };
        }

        public IQueryable<T> Query() => All();

        public IQueryable<T> Query(Expression<Func<T, bool>> filter) => All().Where(filter);

        public List<T> Load(object filter) => Query(filter).ToList();

        public void Insert(IEnumerable<T> items)
        {
            // Items are only appended to the in-memory list, with none of the database writing or
            // save checks of Rhetos's repository, so a duplicate ID is kept here.
            lock (_rows)
                _rows.AddRange(items);
        }

        public void Update(IEnumerable<T> items)
        {
            lock (_rows)
                foreach (var item in items)
                    _rows[_rows.FindIndex(row => ((IEntity)row).ID == item.ID)] = item;
        }
    }
}
