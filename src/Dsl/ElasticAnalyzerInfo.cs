/*
 * Assigns a custom analyzer name to a browse property. The parsed key is the BrowseTake property.
 * Initialization builds a PropertyInfo with the same name on the browse, which becomes a
 * dependency. ElasticAnalyzerMacro then expands the concept.
 */
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dsl
{
	[Export(typeof(IConceptInfo))]
	[ConceptKeyword("ElasticAnalyzer")]
	public class ElasticAnalyzerInfo : IAlternativeInitializationConcept
	{
		[ConceptKey]
		public BrowseTakeNamedPropertyInfo BrowseTakeProperty { get; set; }

		public PropertyInfo Dependency_Property { get; set; }

		public virtual IEnumerable<string> DeclareNonparsableProperties()
		{
			return new string[] 
			{
				nameof(Dependency_Property) 
			};
		}

		public virtual void InitializeNonparsableProperties(out IEnumerable<IConceptInfo> createdConcepts)
		{
			// The cast assumes the browse is a DataStructureInfo; only name and structure are set,
			// which form the property's key.
			Dependency_Property = new PropertyInfo
			{
				Name = BrowseTakeProperty.Name,
				DataStructure = (DataStructureInfo)BrowseTakeProperty.Browse,
			};

			createdConcepts = null;
		}

		public virtual string AnalyzerName { get; set; }
	}
}
