/*
 * Emits an index-info provider class into the common namespace and registers it with Autofac as a
 * single IIndexInfoProvider instance. Its dictionary of index entries is filled from text inserted
 * at ElasticIndexInfoItemTag. Lookups by name throw a FrameworkException for unknown indexes.
 */
using Autofac.Core;
using Rhetos.Compiler;
using Rhetos.Dom.DefaultConcepts;
using Rhetos.Dsl.DefaultConcepts;
using Rhetos.Dsl;
using Rhetos.Extensibility;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dom
{
	[Export(typeof(IConceptCodeGenerator))]
	[ExportMetadata(MefProvider.Implements, typeof(InitializationConcept))]
	[ExportMetadata(MefProvider.DependsOn, typeof(DomInitializationCodeGenerator))]
	public class IndexInfoProviderCodeGenerator : IConceptCodeGenerator
    {
		/// <summary>
		/// Placeholder inside the generated dictionary initializer, so text inserted here must form
		/// valid initializer elements pairing an index name with an IIndexInfo.
		/// </summary>
		public const string ElasticIndexInfoItemTag = "/*ElasticIndexInfoItemTag*/";
		public void GenerateCode(IConceptInfo conceptInfo, ICodeBuilder codeBuilder)
		{
			codeBuilder.InsertCode(Code(), DomInitializationCodeGenerator.CommonNamespaceMembers);
			// One shared instance suffices because the dictionary is filled in its field
			// initializer and GetIndexInfo only reads it.
			codeBuilder.InsertCode($@"builder.RegisterType<ElasticIndexInfoProvider>().As<Rhetos.ElasticSearch.IIndexInfoProvider>().SingleInstance();
			", DomInitializationCodeGenerator.CommonAutofacConfigurationMembers);

		}

		private string Code()
		{
			// Doubled braces become literal braces, and only ElasticIndexInfoItemTag is
			// interpolated here. The inner {{indexName}} is interpolated at run time by the
			// generated code. The nested IndexInfo gives inserted entries a concrete type.
			return $@"public class ElasticIndexInfoProvider : Rhetos.ElasticSearch.IIndexInfoProvider
	{{
		private readonly  Dictionary<string, Rhetos.ElasticSearch.IIndexInfo> _items = new Dictionary<string, Rhetos.ElasticSearch.IIndexInfo>
		{{
			{ElasticIndexInfoItemTag}
		}};

		public Rhetos.ElasticSearch.IIndexInfo GetIndexInfo(string indexName)
		{{
			if (!_items.ContainsKey(indexName))
				throw new Rhetos.FrameworkException($""Elastic Index with name '{{indexName}}' does not exist."");
			return _items[indexName];
		}}

		class IndexInfo : Rhetos.ElasticSearch.IIndexInfo
		{{
			public string Source {{ get; set; }}
			public string DataSource {{ get; set; }}
			public string Queue {{ get; set; }}
			public string Order {{ get; set; }}
			public string OrderOverride {{ get; set; }}
			public string QueueSource {{ get; set; }}
		}}
	}}

	";
		}
	}
}
