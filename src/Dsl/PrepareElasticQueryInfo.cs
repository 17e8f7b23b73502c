using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using Rhetos.ComplexEntity.Function;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dsl
{
	[Export(typeof(IConceptInfo))]
	[ConceptKeyword("PrepareElasticQuery")]
	public class PrepareElasticQueryInfo : IAlternativeInitializationConcept
	{
		[ConceptKey]
		public ElasticSearchInfo ElasticSearch { get; set; }

		[ConceptKey]
		public string Name { get; set; }

		/// <summary>
		/// Query will be executed before other query concepts and before creating filter query.
		/// Query is executed before, so results are used when other query concepts are created and used in search.
		/// Query is available as parameter.
		/// Query is not active in more complex queries.
		/// For example: Query is SqlQueryable and ElasticSearch is in Entity. That will result in compiler error, 
		/// saying IEnumerable is in complex query, wich is unsupported.
		/// </summary>
		public string Query { get; set; }

		/// <summary>
		/// Nonparsable and derived from ElasticSearch, which makes this concept depend on the
		/// generated search function.
		/// </summary>
		public FunctionDataStructureInfo Dependency_SearchFunction { get; set; }

		public IEnumerable<string> DeclareNonparsableProperties()
		{
			return new string[] { nameof(Dependency_SearchFunction) };
		}

		public void InitializeNonparsableProperties(out IEnumerable<IConceptInfo> createdConcepts)
		{
			createdConcepts = null;
			Dependency_SearchFunction = ElasticSearch.SearchFunctionPrototype();
		}
	}
}
