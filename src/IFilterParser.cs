/*
 * Contract for turning a filter string into another string form.
 */
using Nest;

namespace Rhetos.ElasticSearch
{
	public interface IFilterParser
	{
		string ParseFilter(string filter);
	}
}
