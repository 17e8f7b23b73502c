/*
 * Attaches raw C# attribute text to a property. Both are keys, so one property can hold several
 * distinct attributes; ElasticIndexMacro creates Nest.PropertyName ones.
 */
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using System;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dsl
{
	[Export(typeof(IConceptInfo))]
	public class ElasticPropertyAttributeInfo : IConceptInfo
	{
		[ConceptKey]
		public PropertyInfo Property { get; set; }

		/// <summary>
		/// For example [Nest.PropertyName("NewPropertyName")]
		/// </summary>
		[ConceptKey]
		public string Attribute { get; set; }
	}
}
