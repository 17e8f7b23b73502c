using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dsl
{
	/// <summary>
	/// SQL order by initially applied on the Queue. This is overwritable sql order, if it is needed to change query data
	/// This will result in using not just most recent data, but all.
	/// </summary>
	[Export(typeof(IConceptInfo))]
	[ConceptKeyword("QueueOrder")]
	public class QueueOrderInfo : IConceptInfo
	{
		/// <summary>
		/// One order per index, because the index is the only key.
		/// </summary>
		[ConceptKey]
		public ElasticIndexInfo ElasticIndex { get; set; }

		public string Order { get; set; }
	}
}
