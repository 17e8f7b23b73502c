/*
 * Adds a QueueSource assignment to the index-info item of the given Elastic index.
 */
using Rhetos.Compiler;
using Rhetos.Dsl;
using Rhetos.ElasticSearch.Dsl;
using Rhetos.Extensibility;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dom
{
	[Export(typeof(IConceptCodeGenerator))]
	[ExportMetadata(MefProvider.Implements, typeof(QueueSourceInfo))]
	public class QueueSourceInfoCodeGenerator : IConceptCodeGenerator
	{
		public void GenerateCode(IConceptInfo conceptInfo, ICodeBuilder codeBuilder)
		{
			var info = (QueueSourceInfo)conceptInfo;

			// The leading comma separates it from earlier initializer members, and the value is
			// inserted between quotes unchanged.
			var code = $", QueueSource = \"{info.QueueSource}\"";
			codeBuilder.InsertCode(code, ElasticIndexInfoCodeGenerator.ElasticIndexInfoItemMemberTag, info.ElasticIndex);
		}
	}
}
