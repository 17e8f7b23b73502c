/*
 * Inserts a named query fragment at the prepare-query tag of the search function it depends on.
 */
using Rhetos.Compiler;
using Rhetos.Dom.DefaultConcepts;
using Rhetos.Dsl;
using Rhetos.ElasticSearch.Dsl;
using Rhetos.Extensibility;
using System.ComponentModel.Composition;
using Rhetos.ComplexEntity.Function;

namespace Rhetos.ElasticSearch.Dom
{
	[Export(typeof(IConceptCodeGenerator))]
	[ExportMetadata(MefProvider.Implements, typeof(PrepareElasticQueryInfo))]
	public class PrepareElasticQueryCodeGenerator : IConceptCodeGenerator
    {
        public void GenerateCode(IConceptInfo conceptInfo, ICodeBuilder codeBuilder)
        {
            var info = (PrepareElasticQueryInfo)conceptInfo;
			codeBuilder.InsertCode(Code(info), ElasticSearchInfo.PrepareElasticQueryTag, info.Dependency_SearchFunction);
        }

		private static string Code(PrepareElasticQueryInfo info)
		{
			// The name becomes a line comment in the generated code, and the query text is
			// inserted as is, so it must be valid C# inside that function.
			return $@"//{info.Name}
				{info.Query}
				";
		}
	}
}
