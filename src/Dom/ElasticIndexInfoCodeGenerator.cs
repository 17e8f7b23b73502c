/*
 * Adds one dictionary entry per Elasticsearch index to the index-info provider, naming the index's
 * source, data source and queue. Queue settings extend the entry through
 * ElasticIndexInfoItemMemberTag.
 */
using Rhetos.Compiler;
using Rhetos.Dsl;
using Rhetos.ElasticSearch.Dsl;
using Rhetos.Extensibility;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dom
{
	[Export(typeof(IConceptCodeGenerator))]
	[ExportMetadata(MefProvider.Implements, typeof(ElasticIndexInfo))]
	public class ElasticIndexInfoCodeGenerator : IConceptCodeGenerator
	{
		/// <summary>
		/// Queue settings of the index append their members to its IndexInfo initializer at this tag.
		/// </summary>
		public static readonly CsTag<ElasticIndexInfo> ElasticIndexInfoItemMemberTag = "ElasticIndexInfoItemMemberTag";

		public void GenerateCode(IConceptInfo conceptInfo, ICodeBuilder codeBuilder)
		{
			var info = (ElasticIndexInfo)conceptInfo;

			// Doubled braces are literal braces. For Demo.BookIndex from Demo.Book, the entry
			// starts { "Demo.BookIndex", new IndexInfo { Source = "Demo.Book", DataSource =
			// "Demo.BookIndex", followed by the queue entity's name and any tagged members.
			var code = $@"{{ ""{info.FullName}"", new IndexInfo {{ Source = ""{info.Source.FullName}"", DataSource = ""{info.FullName}"", Queue = ""{info.QueueEntityPrototype().FullName}""{ElasticIndexInfoItemMemberTag.Evaluate(info)} }} }},
			";
			codeBuilder.InsertCode(code, IndexInfoProviderCodeGenerator.ElasticIndexInfoItemTag);
		}
	}
}
