/*
 * Generates code for one searchable property of an Elastic search by placing the concept's
 * WherePart snippet at the property-filter tag of its search function.
 */
using Rhetos.Compiler;
using Rhetos.Dsl;
using Rhetos.ElasticSearch.Dsl;
using Rhetos.Extensibility;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dom
{
	[Export(typeof(IConceptCodeGenerator))]
	[ExportMetadata(MefProvider.Implements, typeof(ElasticSearchByPropertyInfo))]
	public class ElasticSearchByPropertyCodeGenerator : IConceptCodeGenerator
    {
        public void GenerateCode(IConceptInfo conceptInfo, ICodeBuilder codeBuilder)
        {
            var info = (ElasticSearchByPropertyInfo)conceptInfo;
			// The snippet is inserted verbatim, and each such concept adds its own WherePart at
			// the same tag of that function.
			codeBuilder.InsertCode(info.WherePart, ElasticSearchInfo.PropertyFilterTag, info.SearchFunction);
        }
    }
}
