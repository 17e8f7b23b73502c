/*
 * Lookup of index information by name; the generated implementation throws for unknown names.
 */
namespace Rhetos.ElasticSearch
{
	public interface IIndexInfoProvider
	{
		IIndexInfo GetIndexInfo(string indexName);
	}
}
