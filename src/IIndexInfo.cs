/*
 * Settable description of an Elastic index: its sources, queue, ordering and queue source.
 */
namespace Rhetos.ElasticSearch
{
	public interface IIndexInfo
	{
		string Source { get; set; }
		string DataSource { get; set; }
		string Queue { get; set; }
		string Order { get; set; }
		string OrderOverride { get; set; }
		string QueueSource { get; set; }
	}
}
