using Rhetos.Compiler;
using Rhetos.Dsl;
using Rhetos.ElasticSearch.Dsl;
using Rhetos.Extensibility;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dom
{
	[Export(typeof(IConceptCodeGenerator))]
	[ExportMetadata(MefProvider.Implements, typeof(AdditionalElasticQueryInfo))]
	public class AdditionalElasticQueryCodeGenerator : IConceptCodeGenerator
	{
		public void GenerateCode(IConceptInfo conceptInfo, ICodeBuilder codeBuilder)
		{
			var info = (AdditionalElasticQueryInfo)conceptInfo;

			// As in PrepareElasticQuery, Name is emitted as a line comment and Query verbatim as code,
			// here after the property filters.
			var code = $@"//{info.Name}
				{info.Query}
				";
			codeBuilder.InsertCode(code, ElasticSearchInfo.AdditionalElasticQueryTag, info.Dependency_SearchFunction);
		}
	}
}
