/*
 * Puts a NEST text attribute naming the custom analyzer on the property that an ElasticAnalyzer
 * concept marks.
 */
using Rhetos.Compiler;
using Rhetos.Dom.DefaultConcepts;
using Rhetos.Dsl;
using Rhetos.ElasticSearch.Dsl;
using Rhetos.Extensibility;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dom
{
	[Export(typeof(IConceptCodeGenerator))]
	[ExportMetadata(MefProvider.Implements, typeof(ElasticAnalyzerInfo))]
	public class ElasticAnalyzerCodeGenerator : IConceptCodeGenerator
	{
		public void GenerateCode(IConceptInfo conceptInfo, ICodeBuilder codeBuilder)
		{
			// For AnalyzerName "x", the property gets [Nest.Text(Analyzer = "x")] at its attribute
			// tag.
			var info = (ElasticAnalyzerInfo)conceptInfo;

			// The index analyzes the text field with the named custom analyzer.
			codeBuilder.InsertCode($"[Nest.Text(Analyzer = \"{info.AnalyzerName}\")]", PropertyHelper.AttributeTag, info.Dependency_Property);
		}
	}
}
