/*
 * Declares the ElasticIndex keyword as a Browse data structure with no extra members;
 * ElasticIndexMacro expands it.
 */
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dsl
{
	[ConceptKeyword("ElasticIndex")]
	[Export(typeof(IConceptInfo))]
	public class ElasticIndexInfo : BrowseDataStructureInfo
	{
	}
}
