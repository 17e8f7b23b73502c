using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dsl
{
	/// <summary>
	/// Replaces the queue data with data defined by SqlQueryable. Exact same data must be selected as stored in Queue table.
	/// Setting this concept will result in using not just most recent data, but all.
	/// </summary>
	[Export(typeof(IConceptInfo))]
	[ConceptKeyword("QueueSource")]
	public class QueueSourceInfo : IConceptInfo
	{
		/// <summary>
		/// One replacement source per index; its columns must match the queue table.
		/// </summary>
		[ConceptKey]
		public ElasticIndexInfo ElasticIndex { get; set; }

		public string QueueSource { get; set; }
	}
}
