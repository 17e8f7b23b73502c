/*
 * Helpers shared by the ElasticSearch code. They turn an invalid NEST response into a
 * FrameworkException, map a reference property to its Guid ID property, build lowercase index
 * names from the environment name, and supply a Common.IndexInfo data structure prototype.
 */
using Nest;
using Rhetos.Dsl.DefaultConcepts;
using System;

namespace Rhetos.ElasticSearch
{
    static class Extensions
    {
        public static void ThrowIfResponseError(this ResponseBase response)
        {
            if (response.IsValid)
                return;

            // A response that fails without a server error, such as a connection error or a
            // timeout, throws with the message of its exception.
            throw new FrameworkException(response.ServerError?.Error.Reason ?? response.OriginalException?.Message);
        }

        /// <summary>
        /// A reference property is replaced by a new Guid property on the same data structure,
        /// named with an "ID" suffix, so Customer becomes CustomerID. All other properties are
        /// returned unchanged.
        /// </summary>
        public static PropertyInfo ResolvePropertyInfo(this PropertyInfo info)
        {
            var resolvedInfo = info;
            if (resolvedInfo is ReferencePropertyInfo)
                resolvedInfo = new GuidPropertyInfo { DataStructure = resolvedInfo.DataStructure, Name = resolvedInfo.Name + "ID" };
            return resolvedInfo;
        }

        public static string GetIndexName<T>(this EnvironmentProvider environmentProvider) where T : class
        {
            return GetIndexName(environmentProvider, typeof(T).FullName);
        }

        public static string GetIndexName(this EnvironmentProvider environmentProvider, Type indexType)
        {
            return GetIndexName(environmentProvider, indexType.FullName);
        }

        /// <summary>
        /// For example, environment "BUILD1.Shop" and name "Demo.Invoice" give
        /// "build1.shop.demo.invoice"; the whole result is lowercased.
        /// </summary>
        public static string GetIndexName(this EnvironmentProvider environmentProvider, string elasticIndexName)
        {
            return $"{environmentProvider.Environment}.{elasticIndexName}".ToLower();
        }

        public static DataStructureInfo ElasticIndexInfoPrototype()
        {
            return new DataStructureInfo { Module = new ModuleInfo { Name = "Common" }, Name = "IndexInfo" };
        }
    }
}
