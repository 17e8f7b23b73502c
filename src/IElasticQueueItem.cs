/*
 * Queue entity row referring to an item by ID, with a timestamp and a settable handle.
 */
using Rhetos.Dom.DefaultConcepts;

namespace Rhetos.ElasticSearch
{
	public interface IElasticQueueItem : IEntity
	{
		System.Guid? ItemID { get; }
		System.DateTime? Timestamp { get; }
		System.Guid? Handle { get; set; }
	}
}
