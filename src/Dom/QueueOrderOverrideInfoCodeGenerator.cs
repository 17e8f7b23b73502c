/*
 * Adds an OrderOverride assignment, taken from the concept's Order value, to the index-info item
 * of the given Elastic index.
 */
using Rhetos.Compiler;
using Rhetos.Dsl;
using Rhetos.ElasticSearch.Dsl;
using Rhetos.Extensibility;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dom
{
	[Export(typeof(IConceptCodeGenerator))]
	[ExportMetadata(MefProvider.Implements, typeof(QueueOrderOverrideInfo))]
	public class QueueOrderOverrideInfoCodeGenerator : IConceptCodeGenerator
	{
		public void GenerateCode(IConceptInfo conceptInfo, ICodeBuilder codeBuilder)
		{
			var info = (QueueOrderOverrideInfo)conceptInfo;

			// The leading comma separates it from earlier initializer members, and the value is
			// placed between quotes unchanged.
			var code = $", OrderOverride = \"{info.Order}\"";
			codeBuilder.InsertCode(code, ElasticIndexInfoCodeGenerator.ElasticIndexInfoItemMemberTag, info.ElasticIndex);
		}
	}
}
