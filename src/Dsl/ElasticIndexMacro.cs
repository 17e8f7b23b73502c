/*
 * Expands each ElasticIndex into two groups of concepts. The first is a Nest property-name
 * attribute for every property of the index. The second is a queue entity, computed from the
 * index, that holds item IDs with a handle and a creation timestamp. The queue implements
 * IElasticQueueItem and is filled through InsertIntoQueueInfo. When the browse source is an
 * Entity, it is also recomputed on base item changes.
 */
using Rhetos.Utilities;
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Rhetos.ElasticSearch.Dsl.Computations;

namespace Rhetos.ElasticSearch.Dsl
{
	[Export(typeof(IConceptMacro))]
	public class ElasticIndexMacro : IConceptMacro<ElasticIndexInfo>
	{
		public IEnumerable<IConceptInfo> CreateNewConcepts(ElasticIndexInfo conceptInfo, IDslModel existingConcepts)
		{
			var concepts = new List<IConceptInfo>();
			concepts.AddRange(AddNestAttributes(conceptInfo, existingConcepts));
			concepts.AddRange(CreateQueue(conceptInfo));
			return concepts;
		}

		private IEnumerable<IConceptInfo> AddNestAttributes(ElasticIndexInfo conceptInfo, IDslModel existingConcepts)
		{
			List<IConceptInfo> toAdd = new List<IConceptInfo>();

			var properties = existingConcepts.FindByType<PropertyInfo>().Where(x => x.DataStructure == conceptInfo);

			foreach(var property in properties)
			{
				// The name is the lower-cased property name, with "id" appended for references:
				// reference Author gives "authorid", property Title gives "title".
				var attributeName = property.Name.ToLower();

				if (property is ReferencePropertyInfo)
					attributeName += "id";

				toAdd.Add(new ElasticPropertyAttributeInfo
				{
					Property = property,
					Attribute = "[Nest.PropertyName(\"" + attributeName + "\")]"
				});
			}

			return toAdd;
		}

		private IEnumerable<IConceptInfo> CreateQueue(ElasticIndexInfo conceptInfo)
		{
			var toAdd = new List<IConceptInfo>();

			// Later concepts attach to this same queue entity instance.
			var queueEntity = conceptInfo.QueueEntityPrototype();
			toAdd.Add(queueEntity);

			toAdd.Add(new ImplementsInterfaceInfo
			{
				DataStructure = queueEntity,
				InterfaceType = typeof(IElasticQueueItem).AssemblyQualifiedName,
			});

			var itemIdProperty = new GuidPropertyInfo
			{
				DataStructure = queueEntity,
				Name = nameof(IElasticQueueItem.ItemID),
			};

			toAdd.Add(itemIdProperty);

			// ItemID is indexed for lookups of queue rows by item.
			toAdd.Add(new SqlIndexInfo
			{
				Property = itemIdProperty,
			});

			toAdd.Add(new GuidPropertyInfo
			{
				DataStructure = queueEntity,
				Name = nameof(IElasticQueueItem.Handle),
			});

			var timestampProperty = new DateTimePropertyInfo
			{
				DataStructure = queueEntity,
				Name = nameof(IElasticQueueItem.Timestamp),
			};

			toAdd.Add(timestampProperty);

			// CreationTime fills Timestamp when a queue row is inserted.
			toAdd.Add(new CreationTimeInfo
			{
				Property = timestampProperty,
			});

			// The index is the computation source and the queue the target; this instance is
			// reused as the key of InsertIntoQueueInfo.
			var entityComputedFrom = new EntityComputedFromInfo
			{
				Source = conceptInfo,
				Target = queueEntity
			};
			toAdd.Add(entityComputedFrom);

			toAdd.Add(new InsertIntoQueueInfo
			{
				EntityComputedFrom = entityComputedFrom,
				Dependency_ElasticIndex = conceptInfo
			});

			// ChangesOnBaseItem is added only for entity sources; other sources get no recompute
			// on base item changes.
			if (conceptInfo.Source is EntityInfo)
				toAdd.Add(new ChangesOnBaseItemInfo
				{
					Computation = conceptInfo,
				});

			return toAdd;
		}
	}
}
