using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace Rhetos.ElasticSearch.Dsl.Computations
{
	/// <summary>
	/// Created by ElasticIndexMacro: the queue entity computed from the index gets a method that queues
	/// indexing of the index's items.
	/// </summary>
	[Export(typeof(IConceptInfo))]
	public class InsertIntoQueueInfo : IConceptInfo
	{
		[ConceptKey]
		public EntityComputedFromInfo EntityComputedFrom { get; set; }

		public ElasticIndexInfo Dependency_ElasticIndex { get; set; }
	}

	/// <summary>
	/// Queues indexing on each change of the data that the index's source depends on.
	/// </summary>
	[Export(typeof(IConceptMacro))]
	public class InsertIntoQueueMacro : IConceptMacro<InsertIntoQueueInfo>
	{
		public IEnumerable<IConceptInfo> CreateNewConcepts(InsertIntoQueueInfo conceptInfo, IDslModel existingConcepts)
		{
			return existingConcepts.FindByType<ChangesOnChangedItemsInfo>()
				.Where(x => x.Computation == conceptInfo.EntityComputedFrom.Source)
				.Select(x => new InsertIntoQueueOnChangedItemsInfo
				{
					InsertIntoQueue = conceptInfo,
					InsertOnChange = x
				});
		}
	}

	[Export(typeof(IConceptInfo))]
	public class InsertIntoQueueOnChangedItemsInfo : IConceptInfo
	{
		[ConceptKey]
		public InsertIntoQueueInfo InsertIntoQueue { get; set; }

		[ConceptKey]
		public ChangesOnChangedItemsInfo InsertOnChange { get; set; }
	}
}
