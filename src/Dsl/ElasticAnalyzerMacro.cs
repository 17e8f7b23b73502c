/*
 * Expands an ElasticAnalyzer concept into filter-parser concepts on the search functions built
 * over the analyzed index. It finds the injected custom analyzer by name and continues only if
 * that analyzer also implements IFilterParser. It then visits every ElasticSearch whose index is
 * the browse. When that search function has a parameter property of the same name, it registers
 * the parser and injects the analyzer into the function's repository.
 */
using Rhetos.Utilities;
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace Rhetos.ElasticSearch.Dsl
{
	[Export(typeof(IConceptMacro))]
	public class ElasticAnalyzerMacro : IConceptMacro<ElasticAnalyzerInfo>
	{
		private readonly IEnumerable<ICustomElasticAnalyzer> _analyzers;

		public ElasticAnalyzerMacro(IEnumerable<ICustomElasticAnalyzer> analyzers)
		{
			_analyzers = analyzers;
		}

		public IEnumerable<IConceptInfo> CreateNewConcepts(ElasticAnalyzerInfo conceptInfo, IDslModel existingConcepts)
		{
			var toAdd = new List<IConceptInfo>();

			// SingleOrDefault throws if two registered analyzers share the name; no match yields
			// null, which the next check also turns into an empty result.
			var filterParser = _analyzers.SingleOrDefault(x => x.Name == conceptInfo.AnalyzerName);

			if (filterParser is not IFilterParser)
				return toAdd;

			var elasticSearches = existingConcepts.FindByType<ElasticSearchInfo>()
				.Where(x => x.ElasticIndex == conceptInfo.BrowseTakeProperty.Browse);

			foreach(var elasticSearch in elasticSearches)
			{
				var searchFunctionPrototype = elasticSearch.SearchFunctionPrototype();

				// Matches on the function's full name and the property name: a browse property
				// Title counts only if a Title parameter already exists on that search function.
				var property = existingConcepts.FindByType<PropertyInfo>().SingleOrDefault(x => x.DataStructure.FullName == searchFunctionPrototype.FullName && x.Name == conceptInfo.BrowseTakeProperty.Name);

				if (property != null)
				{
					toAdd.Add(new AnalyzerFilterParserInfo
					{
						Property = property,
						SearchFunction = searchFunctionPrototype,
						AnalyzerName = filterParser.Name
					});

					// The repository member is named after the analyzer plus "Analyzer", e.g.
					// "Ngram" gives "NgramAnalyzer", and is typed with the analyzer's concrete
					// runtime type.
					toAdd.Add(new RepositoryUsesInfo
					{
						DataStructure = searchFunctionPrototype,
						PropertyName = filterParser.Name + "Analyzer",
						PropertyType = filterParser.GetType().AssemblyQualifiedName,
					});
				}
			}

			return toAdd;
		}
	}
}
