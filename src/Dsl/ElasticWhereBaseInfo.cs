using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhetos.ElasticSearch.Dsl
{
	/// <summary>
	/// A filter on a browse property that each search function of the browse's index gets.
	/// </summary>
	public abstract class ElasticWhereBaseInfo : IAlternativeInitializationConcept, IValidatedConcept
	{
		[ConceptKey]
		public BrowseTakeNamedPropertyInfo BrowseTakeProperty { get; set; }

		/// <summary>
		/// Derived from the browse property, so the filter can only mark a property that exists on the
		/// browse.
		/// </summary>
		public PropertyInfo Dependency_Property { get; set; }

		public virtual IEnumerable<string> DeclareNonparsableProperties()
		{
			return new string[] {
				nameof(Dependency_Property)
			};
		}

		public virtual void InitializeNonparsableProperties(out IEnumerable<IConceptInfo> createdConcepts)
		{
			Dependency_Property = new PropertyInfo
			{
				Name = BrowseTakeProperty.Name,
				DataStructure = (DataStructureInfo)BrowseTakeProperty.Browse,
			};

			createdConcepts = null;
		}

		/// <summary>
		/// Property concept types that this filter can be put on.
		/// </summary>
		public abstract IEnumerable<Type> GetAllowedTypes();

		public IEnumerable<ElasticSearchInfo> GetRelatedSearches(IDslModel existingConcepts)
		{
			return existingConcepts.FindByType<ElasticSearchInfo>().Where(x => x.ElasticIndex == BrowseTakeProperty.Browse);
		}

		public void CheckSemantics(IDslModel existingConcepts)
		{
			// The model has resolved Dependency_Property to the browse's property of this name.
			if (!GetAllowedTypes().Any(x => x.IsInstanceOfType(Dependency_Property)))
				throw new DslSyntaxException($"{GetType().Name} cannot be used on property {BrowseTakeProperty.Browse.FullName}.{BrowseTakeProperty.Name}. Allowed property types: {string.Join(", ", GetAllowedTypes().Select(x => x.Name))}.");
		}
	}
}
