/*
 * Defines ElasticWhereAll and ElasticWhereAny. Each adds a Guid list parameter to every related
 * search function, plus a filter statement that applies only when the list is non-empty. WhereAll
 * lists LongString as its allowed property type and filters with WhereAll. WhereAny lists
 * references and Guid properties and filters with WhereAny. The All macro builds its concepts
 * itself; the Any macro overrides CreateFilterConcepts of ElasticWhereBaseMacro.
 */
using Rhetos.Utilities;
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using Rhetos.ComplexEntity.ComplexParameter;
using Rhetos.ComplexEntity.Function;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace Rhetos.ElasticSearch.Dsl
{
	[Export(typeof(IConceptInfo))]
	[ConceptKeyword("ElasticWhereAll")]
	public class ElasticWhereAllInfo : ElasticWhereBaseInfo
	{
		public override IEnumerable<Type> GetAllowedTypes() => new[] { typeof(LongStringPropertyInfo) };
	}

	[Export(typeof(IConceptInfo))]
	[ConceptKeyword("ElasticWhereAny")]
	public class ElasticWhereAnyInfo : ElasticWhereBaseInfo
	{
		public override IEnumerable<Type> GetAllowedTypes() => new[] { typeof(ReferencePropertyInfo), typeof(GuidPropertyInfo) };
	}

	[Export(typeof(IConceptMacro))]
	public class ElasticWhereAllMacro : IConceptMacro<ElasticWhereAllInfo>
	{
		public IEnumerable<IConceptInfo> CreateNewConcepts(ElasticWhereAllInfo conceptInfo, IDslModel existingConcepts)
		{
			// Yields one parameter and one filter statement per related search, each on that
			// search's function prototype.
			return conceptInfo.GetRelatedSearches(existingConcepts)
				.SelectMany(search => CreateFilterConcepts(conceptInfo.Dependency_Property, search.SearchFunctionPrototype()));
		}

		private static IEnumerable<IConceptInfo> CreateFilterConcepts(PropertyInfo property, FunctionDataStructureInfo functionPrototype)
		{
			var toAdd = new List<IConceptInfo>();

			// Here the filtered field is the property name itself, e.g. property Tags gives
			// parameter TagsIDList filtering field Tags.
			var reference = property.Name;
			var filterTerms = reference + "IDList";

			toAdd.Add(new ListOfInfo
			{
				DataStructure = functionPrototype,
				PropertyType = "Guid",
				Name = filterTerms
			});

			// A null or empty list skips the filter, so an unset parameter does not restrict
			// results.
			toAdd.Add(new ElasticSearchByPropertyInfo
			{
				SearchFunction = functionPrototype,
				WherePart = $@"if (parameter.{filterTerms} != null && parameter.{filterTerms}.Any())
					query.Where(q => q.WhereAll(f => f.{reference}, parameter.{filterTerms}));
				"
			});

			return toAdd;
		}
	}

	[Export(typeof(IConceptMacro))]
	public class ElasticWhereAnyMacro : ElasticWhereBaseMacro<ElasticWhereAnyInfo>
	{
		protected override IEnumerable<IConceptInfo> CreateFilterConcepts(PropertyInfo property, FunctionDataStructureInfo functionPrototype, ElasticWhereAnyInfo conceptInfo, IDslModel existingConcepts)
		{
			// Example: reference "Author" adds a Guid list parameter named "AuthorIDList" that filters
			// the field AuthorID.
			var filterTerms = property.Name + "IDList";
			// The field comes from ResolvePropertyInfo, while the parameter prefix comes from
			// property.Name, so the two can differ.
			var field = property.ResolvePropertyInfo().Name;

			return new IConceptInfo[]
			{
				new ListOfInfo
				{
					DataStructure = functionPrototype,
					PropertyType = "Guid",
					Name = filterTerms
				},
				new ElasticSearchByPropertyInfo
				{
					SearchFunction = functionPrototype,
					WherePart = $@"if (parameter.{filterTerms} != null && parameter.{filterTerms}.Any())
					query.Where(q => q.WhereAny(f => f.{field}, parameter.{filterTerms}));
				"
				}
			};
		}
	}
}
