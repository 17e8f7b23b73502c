/*
 * Adds an Order assignment to the index-info item of the given Elastic index.
 */
using Rhetos.Compiler;
using Rhetos.Dsl;
using Rhetos.ElasticSearch.Dsl;
using Rhetos.Extensibility;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dom
{
	[Export(typeof(IConceptCodeGenerator))]
	[ExportMetadata(MefProvider.Implements, typeof(QueueOrderInfo))]
	public class QueueOrderInfoCodeGenerator : IConceptCodeGenerator
	{
		public void GenerateCode(IConceptInfo conceptInfo, ICodeBuilder codeBuilder)
		{
			var info = (QueueOrderInfo)conceptInfo;

			// The leading comma separates it from earlier initializer members, and the value is
			// quoted unchanged; for example, Order Timestamp yields , Order = "Timestamp".
			var code = $", Order = \"{info.Order}\"";
			codeBuilder.InsertCode(code, ElasticIndexInfoCodeGenerator.ElasticIndexInfoItemMemberTag, info.ElasticIndex);
		}
	}
}
