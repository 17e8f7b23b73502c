/*
 * Declares a named C# query fragment attached to an ElasticSearch concept. During alternative
 * initialization it fills its search function dependency from that ElasticSearch, so the fragment
 * is tied to the generated search function.
 */
using Rhetos.Dsl;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dsl
{
	/// <summary>
	/// Adds query into already prepared search function, the same way a custom operator does.
	/// </summary>
	[Export(typeof(IConceptInfo))]
	[ConceptKeyword("AdditionalElasticQuery")]
	public class AdditionalElasticQueryInfo : IAlternativeInitializationConcept
	{
		[ConceptKey]
		public ElasticSearchInfo ElasticSearch { get; set; }

		[ConceptKey]
		public string Name { get; set; }

		public string Query { get; set; }
		public Rhetos.ComplexEntity.Function.FunctionDataStructureInfo Dependency_SearchFunction { get; set; }

		public IEnumerable<string> DeclareNonparsableProperties()
		{
			return new string[] { nameof(Dependency_SearchFunction) };
		}

		public void InitializeNonparsableProperties(out IEnumerable<IConceptInfo> createdConcepts)
		{
			createdConcepts = null;
			// The dependency is derived from the ElasticSearch key rather than parsed, so it
			// always follows the search function prototype that ElasticSearch produces.
			Dependency_SearchFunction = ElasticSearch.SearchFunctionPrototype();
		}
	}
}
