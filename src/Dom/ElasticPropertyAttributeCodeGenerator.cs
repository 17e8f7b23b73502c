using Rhetos.Compiler;
using Rhetos.Dom.DefaultConcepts;
using Rhetos.Dsl;
using Rhetos.ElasticSearch.Dsl;
using Rhetos.Extensibility;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dom
{
	[Export(typeof(IConceptCodeGenerator))]
	[ExportMetadata(MefProvider.Implements, typeof(ElasticPropertyAttributeInfo))]
	public class ElasticPropertyAttributeCodeGenerator : IConceptCodeGenerator
	{
		public void GenerateCode(IConceptInfo conceptInfo, ICodeBuilder codeBuilder)
		{
			var info = (ElasticPropertyAttributeInfo)conceptInfo;

			// A reference property is generated as its ID property, so the attribute goes there.
			codeBuilder.InsertCode(info.Attribute, PropertyHelper.AttributeTag, info.Property.ResolvePropertyInfo());
		}
	}
}
