// Stand-in for the concepts of the Rhetos platform, CommonConcepts and ComplexEntity that the plug-in uses,
// written from the plug-in's callers; not the platform itself.
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;

namespace Rhetos.Dsl.DefaultConcepts
{
    public class InitializationConcept : IConceptInfo
    {
    }

    /// <summary>
    /// The concept classes here carry no ConceptKeyword attribute, unlike the platform's, which
    /// mark each concept with the keyword its DSL parser reads, such as Module for ModuleInfo.
    /// </summary>
    public class ModuleInfo : IConceptInfo
    {
        [ConceptKey]
        public string Name { get; set; }
    }

    public class DataStructureInfo : IConceptInfo
    {
        [ConceptKey]
        public ModuleInfo Module { get; set; }

        [ConceptKey]
        public string Name { get; set; }

        public string FullName => Module.Name + "." + Name;
    }

    public interface IOrmDataStructure : IConceptInfo
    {
    }

    public class EntityInfo : DataStructureInfo, IOrmDataStructure
    {
    }

    public class BrowseDataStructureInfo : DataStructureInfo
    {
        public DataStructureInfo Source { get; set; }
    }

    public class ActionInfo : DataStructureInfo
    {
        public string Script { get; set; }
    }

    public class PropertyInfo : IConceptInfo
    {
        [ConceptKey]
        public DataStructureInfo DataStructure { get; set; }

        [ConceptKey]
        public string Name { get; set; }
    }

    public class ShortStringPropertyInfo : PropertyInfo
    {
    }

    public class LongStringPropertyInfo : PropertyInfo
    {
    }

    public class IntegerPropertyInfo : PropertyInfo
    {
    }

    public class BoolPropertyInfo : PropertyInfo
    {
    }

    public class GuidPropertyInfo : PropertyInfo
    {
    }

    public class DateTimePropertyInfo : PropertyInfo
    {
    }

    public class ReferencePropertyInfo : PropertyInfo
    {
        public DataStructureInfo Referenced { get; set; }
    }

    public class BrowseTakeNamedPropertyInfo : IConceptInfo
    {
        [ConceptKey]
        public BrowseDataStructureInfo Browse { get; set; }

        [ConceptKey]
        public string Name { get; set; }
    }

    public class ImplementsInterfaceInfo : IConceptInfo
    {
        [ConceptKey]
        public DataStructureInfo DataStructure { get; set; }

        /// <summary>
        /// An assembly-qualified type name.
        /// </summary>
        [ConceptKey]
        public string InterfaceType { get; set; }
    }

    public class SqlIndexInfo : IConceptInfo
    {
        [ConceptKey]
        public PropertyInfo Property { get; set; }
    }

    public class CreationTimeInfo : IConceptInfo
    {
        [ConceptKey]
        public PropertyInfo Property { get; set; }
    }

    public class EntityComputedFromInfo : IConceptInfo
    {
        [ConceptKey]
        public DataStructureInfo Source { get; set; }

        [ConceptKey]
        public EntityInfo Target { get; set; }
    }

    public class ChangesOnBaseItemInfo : IConceptInfo
    {
        [ConceptKey]
        public DataStructureInfo Computation { get; set; }
    }

    public class ChangesOnChangedItemsInfo : IConceptInfo
    {
        [ConceptKey]
        public DataStructureInfo Computation { get; set; }

        [ConceptKey]
        public DataStructureInfo DependsOn { get; set; }

        [ConceptKey]
        public string FilterType { get; set; }

        [ConceptKey]
        public string FilterFormula { get; set; }
    }

    public class RepositoryUsesInfo : IConceptInfo
    {
        [ConceptKey]
        public DataStructureInfo DataStructure { get; set; }

        [ConceptKey]
        public string PropertyName { get; set; }

        /// <summary>
        /// An assembly-qualified type name.
        /// </summary>
        public string PropertyType { get; set; }
    }
}

namespace Rhetos.ComplexEntity.Function
{
    public class FunctionDataStructureInfo : DataStructureInfo
    {
        public DataStructureInfo ReturnType { get; set; }

        /// <summary>
        /// A lambda (parameter, repository, userInfo) => ReturnType.
        /// </summary>
        public string Script { get; set; }
    }
}

namespace Rhetos.ComplexEntity.ComplexParameter
{
    public class ListOfInfo : PropertyInfo
    {
        /// <summary>
        /// A C# type name, for example "Guid".
        /// </summary>
        public string PropertyType { get; set; }
    }

    public class ListOfDslModelInfo : PropertyInfo
    {
        public DataStructureInfo PropertyStructure { get; set; }
    }
}
