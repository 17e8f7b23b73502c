using Rhetos.Compiler;
using Rhetos.Dsl;
using Rhetos.ElasticSearch.Dsl;
using Rhetos.Extensibility;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dom
{
	[Export(typeof(IConceptCodeGenerator))]
	[ExportMetadata(MefProvider.Implements, typeof(AnalyzerFilterParserInfo))]
	public class AnalyzerFilterParserCodeGenerator : IConceptCodeGenerator
	{
		public void GenerateCode(IConceptInfo conceptInfo, ICodeBuilder codeBuilder)
		{
			var info = (AnalyzerFilterParserInfo)conceptInfo;

			// The search text is parsed into the tokens that the analyzer indexes before any filter
			// uses it.
			var code = $@"parameter.{info.Property.Name} = {info.AnalyzerName}Analyzer.ParseFilter(parameter.{info.Property.Name});
				";
			codeBuilder.InsertCode(code, ElasticSearchInfo.PropertyFilterTag, info.SearchFunction);
		}
	}
}
