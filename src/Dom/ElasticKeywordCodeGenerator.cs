/*
 * Adds the Nest.Keyword attribute to the generated C# property that an ElasticKeywordInfo concept
 * names, at that property's attribute tag.
 */
using Rhetos.Compiler;
using Rhetos.Dom.DefaultConcepts;
using Rhetos.Dsl;
using Rhetos.ElasticSearch.Dsl;
using Rhetos.Extensibility;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dom
{
	/// <summary>
	/// Found through MEF as the generator for ElasticKeywordInfo concepts.
	/// </summary>
	[Export(typeof(IConceptCodeGenerator))]
	[ExportMetadata(MefProvider.Implements, typeof(ElasticKeywordInfo))]
	public class ElasticKeywordCodeGenerator : IConceptCodeGenerator
	{
		public void GenerateCode(IConceptInfo conceptInfo, ICodeBuilder codeBuilder)
		{
			// The export metadata routes only ElasticKeywordInfo here, so this cast holds.
			var info = (ElasticKeywordInfo)conceptInfo;

			// The property visitor maps a string marked as keyword as an icu_collation_keyword field.
			codeBuilder.InsertCode("[Nest.Keyword]", PropertyHelper.AttributeTag, info.Dependency_Property);
		}
	}
}
