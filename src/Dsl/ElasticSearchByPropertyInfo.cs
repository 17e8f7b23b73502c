/*
 * Holds a C# filter statement for a search function. The statement text is part of the key, so
 * each distinct WherePart is its own concept.
 */
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using Rhetos.ComplexEntity.Function;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dsl
{
	[Export(typeof(IConceptInfo))]
	public class ElasticSearchByPropertyInfo : IConceptInfo
	{
		[ConceptKey]
		public FunctionDataStructureInfo SearchFunction { get; set; }

		[ConceptKey]
		public string WherePart { get; set; }
	}
}
