// Stand-in for the Rhetos platform's build and host, written from the plug-in's callers; not the platform
// itself. It expands the model with the plug-in's macros, runs its code generators, compiles the generated
// code and builds the Autofac container in which the application resolves the plug-in's services.
using Autofac;
using Autofac.Core;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.Extensions.Configuration;
using Rhetos.Compiler;
using Rhetos.ComplexEntity.ComplexParameter;
using Rhetos.ComplexEntity.Function;
using Rhetos.Dom;
using Rhetos.Dom.DefaultConcepts;
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using Rhetos.Extensibility;
using Rhetos.Logging;
using Rhetos.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using PropertyInfo = Rhetos.Dsl.DefaultConcepts.PropertyInfo;

namespace Rhetos
{
    public class RhetosBuild : IDslModel
    {
        private readonly Assembly[] _plugins;
        private readonly List<IConceptInfo> _concepts = new List<IConceptInfo>();
        private readonly Dictionary<string, IConceptInfo> _conceptsByKey = new Dictionary<string, IConceptInfo>();

        private RhetosBuild(Assembly[] plugins)
        {
            _plugins = plugins;
        }

        public IEnumerable<IConceptInfo> Concepts => _concepts;
        public CodeBuilder CodeBuilder { get; } = new CodeBuilder();
        public string GeneratedCode { get; private set; }
        public Assembly Assembly { get; private set; }

        public IEnumerable<T> FindByType<T>() => _concepts.OfType<T>().ToList();

        public static RhetosBuild Run(IEnumerable<IConceptInfo> concepts, params Assembly[] plugins)
        {
            var build = new RhetosBuild(plugins);
            build.Add(concepts.Prepend(new InitializationConcept()));
            build.ExpandMacros();
            foreach (var concept in build.FindByType<IValidatedConcept>())
                concept.CheckSemantics(build);
            build.GenerateCode();
            build.Compile();
            return build;
        }

        private int Add(IEnumerable<IConceptInfo> concepts)
        {
            int added = 0;
            foreach (var concept in concepts ?? Enumerable.Empty<IConceptInfo>())
                if (_conceptsByKey.TryAdd(ConceptInfoHelper.GetKey(concept), concept))
                {
                    _concepts.Add(concept);
                    added++;
                    if (concept is IAlternativeInitializationConcept alternative)
                    {
                        alternative.InitializeNonparsableProperties(out var createdConcepts);
                        added += Add(createdConcepts);
                    }
                }
            return added;
        }

        private static IEnumerable<System.Reflection.PropertyInfo> References(IConceptInfo concept)
        {
            return concept.GetType().GetProperties().Where(property => typeof(IConceptInfo).IsAssignableFrom(property.PropertyType) && property.CanWrite);
        }

        /// <summary>
        /// Points each reference at the model's concept with the same key, so that references compare as equal.
        /// </summary>
        private void ResolveReferences(bool required)
        {
            foreach (var concept in _concepts)
                foreach (var property in References(concept))
                    if (property.GetValue(concept) is IConceptInfo reference)
                    {
                        if (_conceptsByKey.TryGetValue(ConceptInfoHelper.GetKey(reference), out var found) && property.PropertyType.IsInstanceOfType(found))
                            property.SetValue(concept, found);
                        else if (required)
                            throw new DslSyntaxException($"{ConceptInfoHelper.GetKey(concept)} references {ConceptInfoHelper.GetKey(reference)}, which is not in the model.");
                    }
        }

        private IEnumerable<Type> Exported(Type contractType)
        {
            return _plugins.Append(typeof(RhetosBuild).Assembly).SelectMany(assembly => assembly.GetTypes())
                .Where(type => type.GetCustomAttributes<ExportAttribute>().Any(export => export.ContractType == contractType));
        }

        private void RegisterPluginModules(ContainerBuilder builder)
        {
            foreach (var module in Exported(typeof(Autofac.Module)))
                builder.RegisterModule((IModule)Activator.CreateInstance(module));
        }

        private void ExpandMacros()
        {
            var builder = new ContainerBuilder();
            RegisterPluginModules(builder);
            var macroTypes = Exported(typeof(IConceptMacro)).ToList();
            foreach (var macroType in macroTypes)
                builder.RegisterType(macroType);
            using var container = builder.Build();
            var macros = macroTypes.Select(macroType => (
                Macro: container.Resolve(macroType),
                Method: macroType.GetInterfaces().Single(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConceptMacro<>)).GetMethod("CreateNewConcepts")))
                .ToList();

            int added;
            do
            {
                ResolveReferences(false);
                added = 0;
                foreach (var (macro, method) in macros)
                    foreach (var concept in _concepts.Where(method.GetParameters()[0].ParameterType.IsInstanceOfType).ToList())
                        added += Add((IEnumerable<IConceptInfo>)method.InvokeEx(macro, new object[] { concept, this }));
            } while (added > 0);
            ResolveReferences(true);
        }

        private void GenerateCode()
        {
            foreach (var generatorType in Exported(typeof(IConceptCodeGenerator)))
            {
                var generator = (IConceptCodeGenerator)Activator.CreateInstance(generatorType);
                var implements = (Type)generatorType.GetCustomAttributes<ExportMetadataAttribute>().Single(metadata => metadata.Name == MefProvider.Implements).Value;
                foreach (var concept in _concepts.Where(implements.IsInstanceOfType))
                    generator.GenerateCode(concept, CodeBuilder);
            }

            var modules = FindByType<DataStructureInfo>().GroupBy(dataStructure => dataStructure.Module.Name).ToList();
            var code = new StringBuilder($@"using Autofac;
using Rhetos.Dom.DefaultConcepts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{{
    {DomInitializationCodeGenerator.CommonNamespaceMembers}

    public class AutofacModule : Module
    {{
        protected override void Load(ContainerBuilder builder)
        {{
            {DomInitializationCodeGenerator.CommonAutofacConfigurationMembers}
        }}
    }}

    {RepositoryClassCode("DomRepository", modules.Select(module => $"global::{module.Key}._ModuleRepository {module.Key} => new global::{module.Key}._ModuleRepository(_repositories)"))}
}}
");
            foreach (var module in modules)
                code.Append($@"
namespace {module.Key}
{{
    {RepositoryClassCode("_ModuleRepository", module.Select(d => $"GenericRepository<global::{d.FullName}> {d.Name} => _repositories.GetGenericRepository<global::{d.FullName}>(\"{d.FullName}\")"))}
}}
");
            foreach (var dataStructure in FindByType<DataStructureInfo>())
                code.Append(DataStructureCode(dataStructure));
            GeneratedCode = CodeBuilder.Render(code.ToString());
        }

        /// <summary>
        /// The application's repository that the scripts get: DomRepository has a member per module, and a module's
        /// _ModuleRepository a member per data structure, whose Query() gives that data structure's rows.
        /// </summary>
        private static string RepositoryClassCode(string className, IEnumerable<string> members)
        {
            return $@"public class {className}
    {{
        private readonly GenericRepositories _repositories;

        public {className}(GenericRepositories repositories)
        {{
            _repositories = repositories;
        }}
{string.Concat(members.Select(member => $"\n        public {member};"))}
    }}";
        }

        private static string CsName(string assemblyQualifiedName) => "global::" + Type.GetType(assemblyQualifiedName, true).FullName.Replace('+', '.');

        /// <summary>
        /// A data structure becomes only a class with ID and its properties here, plus a repository
        /// for functions and actions, unlike Rhetos, which also generates queryable classes,
        /// repositories and persistence for its data structures.
        /// </summary>
        private string DataStructureCode(DataStructureInfo dataStructure)
        {
            var interfaces = FindByType<ImplementsInterfaceInfo>().Where(i => i.DataStructure == dataStructure).Select(i => ", " + CsName(i.InterfaceType));
            var properties = FindByType<PropertyInfo>().Where(p => p.DataStructure == dataStructure).Select(PropertyCode);
            return $@"
namespace {dataStructure.Module.Name}
{{
    public class {dataStructure.Name} : IEntity{string.Concat(interfaces)}
    {{
        public Guid ID {{ get; set; }}
{string.Concat(properties)}    }}
{(dataStructure is FunctionDataStructureInfo || dataStructure is ActionInfo ? RepositoryCode(dataStructure) : "")}}}
";
        }

        private static string PropertyCode(PropertyInfo property)
        {
            // Property concepts not listed here throw in this stub, while Rhetos also generates
            // other property types, such as decimal, money, date and binary properties.
            var (type, name) = property switch
            {
                ShortStringPropertyInfo or LongStringPropertyInfo => ("string", property.Name),
                IntegerPropertyInfo => ("int?", property.Name),
                BoolPropertyInfo => ("bool?", property.Name),
                GuidPropertyInfo => ("Guid?", property.Name),
                DateTimePropertyInfo => ("DateTime?", property.Name),
                ReferencePropertyInfo => ("Guid?", property.Name + "ID"),
                ListOfInfo listOf => ($"List<{listOf.PropertyType}>", property.Name),
                ListOfDslModelInfo listOf => ($"List<global::{listOf.PropertyStructure.FullName}>", property.Name),
                _ => throw new FrameworkException($"The stand-in does not generate {property.GetType().Name}."),
            };
            var attributesOf = property is ReferencePropertyInfo ? new GuidPropertyInfo { DataStructure = property.DataStructure, Name = name } : property;
            return $@"        {PropertyHelper.AttributeTag.Evaluate(attributesOf)}
        public {type} {name} {{ get; set; }}
";
        }

        /// <summary>
        /// The repository of a function or an action: the DomRepository and its RepositoryUses as fields, and Execute that
        /// runs its Script with the DomRepository as the script's repository.
        /// </summary>
        private string RepositoryCode(DataStructureInfo dataStructure)
        {
            var uses = FindByType<RepositoryUsesInfo>().Where(u => u.DataStructure == dataStructure).ToList();
            // An action's script gets null as its third argument here, while Rhetos passes the
            // action script the current user's information there.
            var execute = dataStructure is FunctionDataStructureInfo function
                ? $@"public global::{function.ReturnType.FullName} Execute({dataStructure.Name} item)
        {{
            Func<{dataStructure.Name}, global::Common.DomRepository, object, global::{function.ReturnType.FullName}> script = {function.Script};
            return script(item, _domRepository, null);"
                : $@"public void Execute({dataStructure.Name} item)
        {{
            Action<{dataStructure.Name}, global::Common.DomRepository, object> script = {((ActionInfo)dataStructure).Script};
            script(item, _domRepository, null);";
            return $@"
    public class {dataStructure.Name}_Repository
    {{
        private readonly global::Common.DomRepository _domRepository;
{string.Concat(uses.Select(u => $"        private readonly {CsName(u.PropertyType)} {u.PropertyName};\n"))}
        public {dataStructure.Name}_Repository({string.Join(", ", uses.Select(u => $"{CsName(u.PropertyType)} {u.PropertyName}").Prepend("global::Common.DomRepository domRepository"))})
        {{
            _domRepository = domRepository;
{string.Concat(uses.Select(u => $"            this.{u.PropertyName} = {u.PropertyName};\n"))}        }}

        {execute}
        }}
    }}
";
        }

        private void Compile()
        {
            // This stub compiles the generated code in memory with Roslyn against the running
            // process's assemblies and loads the result, while Rhetos writes the generated code
            // out as source that the application's own project build compiles.
            var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location != "").Select(a => a.Location))
                .GroupBy(Path.GetFileName).Select(paths => MetadataReference.CreateFromFile(paths.First()));
            var compilation = CSharpCompilation.Create("Rhetos.Generated", new[] { CSharpSyntaxTree.ParseText(GeneratedCode) }, references,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            using var output = new MemoryStream();
            var result = compilation.Emit(output);
            if (!result.Success)
                throw new FrameworkException("The generated code does not compile:\n"
                    + string.Join("\n", result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error)));
            Assembly = Assembly.Load(output.ToArray());
        }

        /// <summary>
        /// The application's container: the platform's in-memory services, the plug-in's modules, the generated
        /// code, and what the application's host configuration adds (for example b => b.AddElasticSearch()).
        /// Settings are configuration keys such as "Rhetos:ElasticSearch:ServerUrls:0".
        /// </summary>
        public IContainer BuildContainer(IDictionary<string, string> settings, Action<RhetosServiceCollectionBuilder> configureHost)
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
            var builder = new ContainerBuilder();
            builder.RegisterInstance(new Utilities.Configuration(configuration)).As<Utilities.IConfiguration>();
            builder.RegisterInstance(new ConnectionString(configuration.GetConnectionString("RhetosConnectionString")));
            // Logging is fixed to the console in this stub, while Rhetos uses the logging that the
            // application configures.
            builder.RegisterInstance(new ConsoleLogProvider()).As<ILogProvider>();
            builder.RegisterInstance(new DomainObjectModel(Assembly)).As<IDomainObjectModel>();
            // One GenericRepositories per container holds every data structure's rows in memory,
            // where Rhetos reads and writes the database named by the connection string.
            builder.RegisterType<GenericRepositories>().SingleInstance();
            builder.RegisterType<InMemorySqlExecuter>().As<ISqlExecuter>().SingleInstance();
            RegisterPluginModules(builder);
            builder.RegisterAssemblyModules(Assembly);
            builder.RegisterTypes(Assembly.GetTypes().Where(type => type.Name.EndsWith("_Repository")).Append(Assembly.GetType("Common.DomRepository")).ToArray());
            var host = new RhetosServiceCollectionBuilder();
            configureHost(host);
            host.Configure(builder);
            return builder.Build();
        }
    }

    /// <summary>
    /// The platform's macro for ChangesOnBaseItem: the computation changes when its browse's source entity changes.
    /// </summary>
    [Export(typeof(IConceptMacro))]
    public class ChangesOnBaseItemMacro : IConceptMacro<ChangesOnBaseItemInfo>
    {
        public IEnumerable<IConceptInfo> CreateNewConcepts(ChangesOnBaseItemInfo conceptInfo, IDslModel existingConcepts)
        {
            // This stub takes the base entity only from a Browse's Source and fails with
            // InvalidCastException on any other computation, while Rhetos finds the base from the
            // data structure that the computation extends.
            return new[]
            {
                new ChangesOnChangedItemsInfo
                {
                    Computation = conceptInfo.Computation,
                    DependsOn = ((BrowseDataStructureInfo)conceptInfo.Computation).Source,
                    FilterType = "Guid[]",
                    FilterFormula = "changedItems => changedItems.Select(item => item.ID).ToArray()",
                }
            };
        }
    }
}
