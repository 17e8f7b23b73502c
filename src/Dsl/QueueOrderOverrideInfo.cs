using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dsl
{
	/// <summary>
	/// SQL query applied on each Queue entry. This is final sql order. It will override the normal order and QueueOrderConcept order.
	/// This will result in using not just most recent data, but all.
	/// </summary>
	[Export(typeof(IConceptInfo))]
	[ConceptKeyword("QueueOrderOverride")]
	public class QueueOrderOverrideInfo : IConceptInfo
	{
		/// <summary>
		/// One override per index; per its summary it takes precedence over QueueOrder.
		/// </summary>
		[ConceptKey]
		public ElasticIndexInfo ElasticIndex { get; set; }

		public string Order { get; set; }
	}
}
