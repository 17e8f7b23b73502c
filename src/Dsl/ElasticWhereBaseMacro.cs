/*
 * Expands an Elastic filter concept into new concepts for each search on its browse: it finds
 * every ElasticSearchInfo whose ElasticIndex equals the BrowseTakeProperty's Browse, resolves that
 * browse's property, and lets the subclass build concepts from it and the search's function
 * prototype.
 */
using Rhetos.ComplexEntity.Function;
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhetos.ElasticSearch.Dsl
{
    public abstract class ElasticWhereBaseMacro<T> : IConceptMacro<T> where T : ElasticWhereBaseInfo
    {
        protected abstract IEnumerable<IConceptInfo> CreateFilterConcepts(PropertyInfo property, FunctionDataStructureInfo functionPrototype, T conceptInfo, IDslModel existingConcepts);

        public IEnumerable<IConceptInfo> CreateNewConcepts(T conceptInfo, IDslModel existingConcepts)
        {
            List<IConceptInfo> newConcepts = new List<IConceptInfo>();

            // If no search matches, the loop is skipped and an empty list is returned.
            var elasticSearches = existingConcepts.FindByType<ElasticSearchInfo>().Where(x => x.ElasticIndex == conceptInfo.BrowseTakeProperty.Browse);

            foreach (var elasticSearch in elasticSearches)
            {
                // Single throws unless exactly one property on the browse has this name.
                var property = existingConcepts.FindByType<PropertyInfo>().Single(x => x.DataStructure == conceptInfo.BrowseTakeProperty.Browse && x.Name == conceptInfo.BrowseTakeProperty.Name);
                var functionPrototype = elasticSearch.SearchFunctionPrototype();

                newConcepts.AddRange(CreateFilterConcepts(property, functionPrototype, conceptInfo, existingConcepts));
            }

            return newConcepts;
        }
    }

}
