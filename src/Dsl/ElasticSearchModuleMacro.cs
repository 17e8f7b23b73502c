/*
 * Adds the ElasticSearch module to the model. It holds ComparedValue, a data structure
 * implementing IComparedValue, and the ElasticIndexItems action. The action's repository gets the
 * RhetosElasticClient under the name elasticClient, which its script calls.
 */
using Rhetos.ComplexEntity.ComplexParameter;
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dsl
{
	/// <summary>
	/// The ElasticSearch module that the plug-in's code uses: ComparedValue, the result rows of
	/// RhetosElasticClient.CompareElasticValues, and the action ElasticIndexItems, that the generated
	/// InsertIntoQueue methods enqueue.
	/// </summary>
	[Export(typeof(IConceptMacro))]
	public class ElasticSearchModuleMacro : IConceptMacro<InitializationConcept>
	{
		public IEnumerable<IConceptInfo> CreateNewConcepts(InitializationConcept conceptInfo, IDslModel existingConcepts)
		{
			var module = new ModuleInfo { Name = "ElasticSearch" };

			// Property names come from nameof, so they stay the same as the IComparedValue members
			// the data structure implements.
			var comparedValue = new DataStructureInfo { Module = module, Name = "ComparedValue" };

			// The two branches are independent. A non-empty FilterObjectJson indexes the items
			// that the filter selects. A non-empty DeletedIds list also indexes by those IDs. With
			// both empty, the action does nothing.
			var indexItems = new ActionInfo
			{
				Module = module,
				Name = "ElasticIndexItems",
				Script = @"(parameter, repository, userInfo) =>
				{
					if (!string.IsNullOrEmpty(parameter.FilterObjectJson))
						elasticClient.IndexItems(parameter.IndexName, parameter.FilterObjectJson);
					if (parameter.DeletedIds != null && parameter.DeletedIds.Any())
						elasticClient.IndexItems(parameter.IndexName, parameter.DeletedIds);
				}"
			};

			// RepositoryUsesInfo gives the action's repository the elasticClient member that the
			// script refers to. DeletedIds is a list of nullable GUIDs.
			return new IConceptInfo[]
			{
				module,
				comparedValue,
				new ShortStringPropertyInfo { DataStructure = comparedValue, Name = nameof(IComparedValue.PropertyName) },
				new LongStringPropertyInfo { DataStructure = comparedValue, Name = nameof(IComparedValue.DatabaseValue) },
				new LongStringPropertyInfo { DataStructure = comparedValue, Name = nameof(IComparedValue.ElasticValue) },
				new BoolPropertyInfo { DataStructure = comparedValue, Name = nameof(IComparedValue.AreEqual) },
				new ImplementsInterfaceInfo { DataStructure = comparedValue, InterfaceType = typeof(IComparedValue).AssemblyQualifiedName },
				indexItems,
				new ShortStringPropertyInfo { DataStructure = indexItems, Name = "IndexName" },
				new LongStringPropertyInfo { DataStructure = indexItems, Name = "FilterObjectJson" },
				new ListOfInfo { DataStructure = indexItems, PropertyType = "Guid?", Name = "DeletedIds" },
				new RepositoryUsesInfo
				{
					DataStructure = indexItems,
					PropertyType = typeof(RhetosElasticClient).AssemblyQualifiedName,
					PropertyName = "elasticClient",
				},
			};
		}
	}
}
