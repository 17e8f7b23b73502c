// Stand-in for the Rhetos platform's DSL types, written from the plug-in's callers; not the platform itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rhetos.Dsl
{
    public interface IConceptInfo
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ConceptKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ConceptKeywordAttribute : Attribute
    {
        public ConceptKeywordAttribute(string keyword)
        {
            Keyword = keyword;
        }

        public string Keyword { get; }
    }

    public interface IAlternativeInitializationConcept : IConceptInfo
    {
        IEnumerable<string> DeclareNonparsableProperties();
        void InitializeNonparsableProperties(out IEnumerable<IConceptInfo> createdConcepts);
    }

    public interface IValidatedConcept : IConceptInfo
    {
        void CheckSemantics(IDslModel existingConcepts);
    }

    public interface IConceptMacro
    {
    }

    public interface IConceptMacro<T> : IConceptMacro where T : IConceptInfo
    {
        IEnumerable<IConceptInfo> CreateNewConcepts(T conceptInfo, IDslModel existingConcepts);
    }

    public interface IDslModel
    {
        IEnumerable<T> FindByType<T>();
    }

    public class DslSyntaxException : Exception
    {
        public DslSyntaxException(string message) : base(message)
        {
        }
    }

    public static class DslUtility
    {
        /// <summary>
        /// The data structure's name, prefixed with its module's name when that is not the given module.
        /// </summary>
        public static string NameOptionalModule(DefaultConcepts.DataStructureInfo dataStructure, DefaultConcepts.ModuleInfo module)
        {
            return dataStructure.Module.Name == module.Name ? dataStructure.Name : dataStructure.Module.Name + dataStructure.Name;
        }
    }

    public static class ConceptInfoHelper
    {
        /// <summary>
        /// Concepts of one key type with the same key values are the same concept, for example
        /// "PropertyInfo Demo.Book.Title" for any property type.
        /// </summary>
        public static string GetKey(IConceptInfo conceptInfo)
        {
            return KeyType(conceptInfo.GetType()).Name + " " + GetKeyProperties(conceptInfo);
        }

        /// <summary>
        /// Key values joined by dots; a referenced concept gives its own key values.
        /// </summary>
        public static string GetKeyProperties(IConceptInfo conceptInfo)
        {
            return string.Join(".", KeyProperties(conceptInfo.GetType())
                .Select(property => property.GetValue(conceptInfo))
                .Select(value => value is IConceptInfo reference ? GetKeyProperties(reference) : value?.ToString()));
        }

        /// <summary>
        /// The topmost concrete concept class, so that a derived concept (EntityInfo) shares the key of
        /// its base (DataStructureInfo).
        /// </summary>
        private static Type KeyType(Type type)
        {
            while (type.BaseType != null && typeof(IConceptInfo).IsAssignableFrom(type.BaseType) && !type.BaseType.IsAbstract)
                type = type.BaseType;
            return type;
        }

        private static IEnumerable<PropertyInfo> KeyProperties(Type type)
        {
            var inherited = type.BaseType != null ? KeyProperties(type.BaseType) : Enumerable.Empty<PropertyInfo>();
            return inherited.Concat(type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(property => property.IsDefined(typeof(ConceptKeyAttribute), false)));
        }
    }
}
