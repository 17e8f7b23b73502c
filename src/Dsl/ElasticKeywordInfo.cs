/*
 * Marks a browse property as an Elastic keyword. The parsed key is the BrowseTake property, and
 * initialization creates a PropertyInfo with the same name on the browse as a dependency. Unlike
 * ElasticAnalyzer, it carries no further data.
 */
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dsl
{
	[ConceptKeyword("ElasticKeyword")]
	[Export(typeof(IConceptInfo))]
	public class ElasticKeywordInfo : IAlternativeInitializationConcept
	{
		[ConceptKey]
		public BrowseTakeNamedPropertyInfo BrowseTakeProperty { get; set; }

		public PropertyInfo Dependency_Property { get; set; }

		public virtual IEnumerable<string> DeclareNonparsableProperties()
		{
			return new string[] {
				nameof(Dependency_Property)
			};
		}

		public virtual void InitializeNonparsableProperties(out IEnumerable<IConceptInfo> createdConcepts)
		{
			// The cast assumes the browse is a DataStructureInfo.
			Dependency_Property = new PropertyInfo
			{
				Name = BrowseTakeProperty.Name,
				DataStructure = (DataStructureInfo)BrowseTakeProperty.Browse,
			};

			createdConcepts = null;
		}
	}
}
