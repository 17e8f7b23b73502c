/*
 * Pairs a search function parameter property with that function and an analyzer name;
 * ElasticAnalyzerMacro creates it when the named analyzer implements IFilterParser.
 */
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using Rhetos.ComplexEntity.Function;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dsl
{
	[Export(typeof(IConceptInfo))]
	public class AnalyzerFilterParserInfo : IConceptInfo
	{
		[ConceptKey]
		public PropertyInfo Property { get; set; }

		[ConceptKey]
		public FunctionDataStructureInfo SearchFunction { get; set; }

		public string AnalyzerName { get; set; }
	}
}
