/*
 * Defines the ElasticSearch concept on a queryable data structure and the macro that turns it into
 * a search function. The macro builds a return type with Total and a Data list, plus a function
 * with Skip, Take, Sort and Ids parameters. It also generates a C# script whose three tags let
 * other concepts insert preparation code, property filters and additional queries. At run time the
 * script runs the Elastic query through the injected client. It then either uses the returned
 * documents directly or reloads rows by ID in the order Elastic returned them.
 */
using Rhetos.ComplexEntity.Function;
using Rhetos.ElasticSearch.Dsl;
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Rhetos.Compiler;
using Rhetos.ComplexEntity.ComplexParameter;

namespace Rhetos.ElasticSearch.Dsl
{
	[Export(typeof(IConceptInfo))]
	[ConceptKeyword("ElasticSearch")]
	public class ElasticSearchInfo : IValidatedConcept
	{
		[ConceptKey]
		public DataStructureInfo DataStructure { get; set; }

		/// <summary>
		/// When this index is the DataStructure itself, the script uses Elastic documents as data;
		/// otherwise it reloads rows by ID.
		/// </summary>
		public ElasticIndexInfo ElasticIndex { get; set; }

		/// <summary>
		/// Insertion points in the generated script, in this order: preparation code first, then
		/// paging, sorting and Ids, then property filters, then additional queries, all before the
		/// search call.
		/// </summary>
		public static readonly CsTag<FunctionDataStructureInfo> PrepareElasticQueryTag = "PrepareElasticQueryTag";
		public static readonly CsTag<FunctionDataStructureInfo> AdditionalElasticQueryTag = "AdditionalElasticQueryTag";
		public static readonly CsTag<FunctionDataStructureInfo> PropertyFilterTag = "PropertyFilterTag";

		public void CheckSemantics(IDslModel existingConcepts)
		{
			var allowedConceptTypes = new Type[]
			{
				typeof(IOrmDataStructure),
				typeof(BrowseDataStructureInfo)
			};

			// The structure must be ORM-backed or a Browse; anything else stops the build with a
			// DSL error.
			if (!allowedConceptTypes.Any(x => x.IsInstanceOfType(DataStructure)))
				throw new DslSyntaxException("ElasticSearch can be defined only on queryable data structure (for example Entity, Browse and SqlQueryable).");
		}
	}

	[Export(typeof(IConceptMacro))]
	public class ElasticSearchMacro : IConceptMacro<ElasticSearchInfo>
	{
		public IEnumerable<IConceptInfo> CreateNewConcepts(ElasticSearchInfo conceptInfo, IDslModel existingConcepts)
		{
			var toAdd = new List<IConceptInfo>();

			// The return type is created first so that Total, Data and the function's ReturnType
			// can refer to it.
			var returnType = conceptInfo.SearchFunctionReturnTypePrototype();
			toAdd.Add(returnType);
			toAdd.Add(new IntegerPropertyInfo
			{
				DataStructure = returnType,
				Name = "Total"
			});

			toAdd.Add(new ListOfDslModelInfo
			{
				DataStructure = returnType,
				PropertyStructure = conceptInfo.DataStructure,
				Name = "Data"
			});

			var searchFunction = conceptInfo.SearchFunctionPrototype();
			// ReturnType is set before the script is built, and the script is evaluated against
			// this function so its tags resolve to code attached to it.
			searchFunction.ReturnType = returnType;
			searchFunction.Script = SearchFunctionScript(conceptInfo, searchFunction, returnType);
			toAdd.Add(searchFunction);

			// Injects RhetosElasticClient as "elasticClient", the member the script calls Search
			// on.
			toAdd.Add(new RepositoryUsesInfo
			{
				DataStructure = searchFunction,
				PropertyType = typeof(RhetosElasticClient).AssemblyQualifiedName,
				PropertyName = "elasticClient",
			});

			toAdd.Add(new IntegerPropertyInfo
			{
				DataStructure = searchFunction,
				Name = "Skip"
			});

			toAdd.Add(new IntegerPropertyInfo
			{
				DataStructure = searchFunction,
				Name = "Take"
			});

			toAdd.Add(new ShortStringPropertyInfo
			{
				DataStructure = searchFunction,
				Name = "Sort"
			});

			// Ids narrows results only when non-null and non-empty, as checked in the script.
			toAdd.Add(new ListOfInfo
			{
				DataStructure = searchFunction,
				PropertyType= "Guid",
				Name = "Ids"
			});

			return toAdd;
		}

		private static string SearchFunctionScript(ElasticSearchInfo conceptInfo, FunctionDataStructureInfo searchFunction, DataStructureInfo returnType)
		{
			// If the index and the data structure are the same concept, documents are used as they
			// are. Otherwise rows whose ID is in searchResult.Ids are loaded and then reordered to
			// match that list, because the database query gives no order.
			var dataQuery = conceptInfo.ElasticIndex == conceptInfo.DataStructure ? @"
				var data = searchResult.Data.ToList();" : $@"
				var data = repository.{conceptInfo.DataStructure.FullName}.Query()
					.Where(x => searchResult.Ids.Contains(x.ID))
					.ToSimple()
					.ToList();
				Rhetos.Utilities.Graph.SortByGivenOrder(data, searchResult.Ids, item => item.ID);";

			// emptyResult is in scope for inserted tag code. Total comes from Elastic rather than
			// from the loaded list, so with Take 10 and 50 hits, Data holds 10 items while Total
			// is 50.
			return @$"(parameter, repository, userInfo) =>
			{{
				var query = new Rhetos.ElasticSearch.ElasticQuery<{conceptInfo.ElasticIndex.Module.Name}.{conceptInfo.ElasticIndex.Name}>();
				var emptyResult = new {returnType.FullName} {{ Data = new List<{conceptInfo.DataStructure.FullName}>(), Total = 0 }};

				{ElasticSearchInfo.PrepareElasticQueryTag.Evaluate(searchFunction)}		
	
				query.Skip(parameter.Skip);
				query.Take(parameter.Take);
				query.Sort(parameter.Sort);

				if (parameter.Ids != null && parameter.Ids.Any())
					query.Where(q => q.WhereAny(f => f.ID, parameter.Ids));

				{ElasticSearchInfo.PropertyFilterTag.Evaluate(searchFunction)}		
				
				{ElasticSearchInfo.AdditionalElasticQueryTag.Evaluate(searchFunction)}		

				var searchResult = elasticClient.Search(query);
				{dataQuery}

				return new {returnType.FullName}
				{{
					Data = data,
					Total = searchResult.Total
				}};

			}}";
		}
	}
}
