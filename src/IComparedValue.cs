/*
 * Describes one property compared between the database and Elastic, with a nullable result.
 */
namespace Rhetos.ElasticSearch
{
	public interface IComparedValue
	{
		string PropertyName { get; set; }
		string DatabaseValue { get; set; }
		string ElasticValue { get; set; }
		bool? AreEqual { get; set; }
	}
}
