/*
 * Serializes filter objects to JSON with type names embedded, so DeserializeFilter rebuilds the
 * same concrete types. Lazy sequences are evaluated into lists before serialization. The remaining
 * extensions build name-and-module prototypes for concepts derived from ElasticSearch and
 * ElasticIndex concept info.
 */
using Newtonsoft.Json;
using Rhetos.ComplexEntity.Function;
using Rhetos.Dom.DefaultConcepts;
using Rhetos.Dsl.DefaultConcepts;
using Rhetos.ElasticSearch.Dsl;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rhetos.ElasticSearch
{
    public static class PublicExtensions
    {
        /// <summary>
        /// TypeNameHandling.All writes a $type for every object, and reference preservation writes
        /// $id/$ref, so shared objects and reference loops serialize without duplication or
        /// failure.
        /// </summary>
        public static readonly JsonSerializerSettings JsonSerializerSettings = new Newtonsoft.Json.JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All, PreserveReferencesHandling = PreserveReferencesHandling.Objects, ReferenceLoopHandling = ReferenceLoopHandling.Serialize };
        public static string SerializeFilter(object filter)
        {
            // For FilterCriteria only Value is materialized, and it is replaced on the passed
            // object itself.
            if (filter is FilterCriteria filterCriteria)
                filterCriteria.Value = TryMaterializeEnumerable(filterCriteria.Value);
            else
                filter = TryMaterializeEnumerable(filter);

            return JsonConvert.SerializeObject(filter, JsonSerializerSettings);
        }

        private static object TryMaterializeEnumerable(object items)
        {
            // Strings are excluded although they implement IEnumerable<char>, and an IList is
            // already a concrete collection.
            if (items == null || items is IList || items is string)
                return items;

            var iface = items.GetType().GetInterface("IEnumerable`1");
            // A non-generic sequence has no element type to build a list from, so it is serialized
            // as is.
            if (iface == null)
                return items;

            var firstType = iface.GetGenericArguments().FirstOrDefault();
            if (firstType == null)
                return items;

            // Calls Enumerable.ToList for the element type, so a deferred query of int becomes a
            // List<int> and is evaluated now rather than serialized as a query object.
            var listMethod = typeof(Enumerable).GetMethod(nameof(Enumerable.ToList), BindingFlags.Static | BindingFlags.Public);
            var listMethodForType = listMethod.MakeGenericMethod(firstType);
            return listMethodForType.Invoke(null, new object[] { items });
        }

        public static object DeserializeFilter(this string filterJson)
        {
            return JsonConvert.DeserializeObject(filterJson, JsonSerializerSettings);
        }

        public static FunctionDataStructureInfo SearchFunctionPrototype(this ElasticSearchInfo info)
        {
            // A data structure named Book gives a function named BookElasticSearch in the same
            // module.
            return new FunctionDataStructureInfo
            {
                Module = info.DataStructure.Module,
                Name = info.DataStructure.Name + "ElasticSearch"
            };
        }

        public static DataStructureInfo SearchFunctionReturnTypePrototype(this ElasticSearchInfo conceptInfo)
        {
            // For Book, the result type is named BookElasticSearchResult.
            return new DataStructureInfo
            {
                Module = conceptInfo.DataStructure.Module,
                Name = conceptInfo.DataStructure.Name + "ElasticSearchResult"
            };
        }

        public static EntityInfo QueueEntityPrototype(this ElasticIndexInfo conceptInfo)
        {
            // An index named X gives a queue entity named XElasticQueue in the index's module.
            return new EntityInfo
            {
                Module = conceptInfo.Module,
                Name = conceptInfo.Name + "ElasticQueue"
            };
        }
    }
}
