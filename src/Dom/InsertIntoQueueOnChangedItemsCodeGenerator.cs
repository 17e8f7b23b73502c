/*
 * Hooks an entity's save so that its changes queue indexing for a dependent Elastic index. Before
 * the write, the filter formula is applied to updated and deleted items. After the write, it is
 * applied to inserted and updated items, and the target repository's InsertIntoQueueFrom method is
 * called with the merged filter, or once per filter when they cannot be merged. Generated variable
 * names carry a numeric suffix per entity and target pair, so several hooks on one entity do not
 * collide.
 */
using Rhetos.Compiler;
using Rhetos.Dom.DefaultConcepts;
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using Rhetos.Extensibility;
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using Rhetos.ElasticSearch.Dsl.Computations;

namespace Rhetos.ElasticSearch.Dom
{
	[Export(typeof(IConceptCodeGenerator))]
	[ExportMetadata(MefProvider.Implements, typeof(InsertIntoQueueOnChangedItemsInfo))]
    public class InsertIntoQueueOnChangedItemsCodeGenerator : IConceptCodeGenerator
    {
        public void GenerateCode(IConceptInfo conceptInfo, ICodeBuilder codeBuilder)
        {
            var info = (InsertIntoQueueOnChangedItemsInfo)conceptInfo;
            // Computed once and passed to both snippets, because the after-save code refers to
            // variables that the before-save code declares.
            string uniqueNameSuffix = GetUniqueNameSuffix(info);
            // Runs at the old-data-loaded point of the save method, before the changes are
            // written.
            codeBuilder.InsertCode(
                FilterOldItemsBeforeSaveSnippet(info.InsertOnChange.DependsOn, info.InsertOnChange.FilterType, info.InsertOnChange.FilterFormula, uniqueNameSuffix),
                WritableOrmDataStructureCodeGenerator.OldDataLoadedTag, info.InsertOnChange.DependsOn);
            // Inserted at OnSaveTag1 of the same save method, where the variables declared by the
            // first snippet are in scope.
            codeBuilder.InsertCode(
                FilterAndRecomputeAfterSave(info, info.InsertOnChange.FilterType, uniqueNameSuffix),
                WritableOrmDataStructureCodeGenerator.OnSaveTag1, info.InsertOnChange.DependsOn);
        }

        /// <summary>
        /// Increment number of InsertIntoQueueOnChangedItems having same DependentOn and same TargetItems.
        /// </summary>
        private static readonly ConcurrentDictionary<(string DependsOn, string TargetItems), int> _uniqueNumberByDependsOnAndTarget = new ConcurrentDictionary<(string DependsOn, string TargetItems), int>();

        private static string GetUniqueNameSuffix(InsertIntoQueueOnChangedItemsInfo info)
        {
            var key = (ConceptInfoHelper.GetKey(info.InsertOnChange.DependsOn), ConceptInfoHelper.GetKey(info.InsertIntoQueue.EntityComputedFrom.Target));
            // AddOrUpdate starts at 1 and adds one per call; for example, a second hook for the
            // same entity and target gets suffix 2. Because the field is static, the count is
            // shared by every generator instance.
            int uniqueNumber = _uniqueNumberByDependsOnAndTarget.AddOrUpdate(key, 1, (_, oldValue) => oldValue + 1);

            // The suffix is the target name, with the module omitted when it equals the hooked
            // entity's module, followed by the counter.
            return DslUtility.NameOptionalModule(info.InsertIntoQueue.EntityComputedFrom.Target, info.InsertOnChange.DependsOn.Module)
                + uniqueNumber;
        }

        private static string FilterOldItemsBeforeSaveSnippet(DataStructureInfo hookOnSaveEntity, String filterType, String filterFormula, String uniqueName)
        {
            // filterFormula must be an expression of a Func from the entity's queryable items to
            // filterType. Applying it to updated and deleted captures what those items matched
            // before saving.
            return $@"Func<IEnumerable<Common.Queryable.{hookOnSaveEntity.Module.Name}_{hookOnSaveEntity.Name}>, {filterType}> filterLoadInsertIntoQueueOnChangedItems{uniqueName} =
                {filterFormula};
            {filterType} filterInsertIntoQueueOnChangedItems{uniqueName}Old = filterLoadInsertIntoQueueOnChangedItems{uniqueName}(updated.Concat(deleted));

            ";
        }

        private static string FilterAndRecomputeAfterSave(InsertIntoQueueOnChangedItemsInfo info, String filterType, String uniqueName)
        {
            var target = info.InsertIntoQueue.EntityComputedFrom.Target;
            // The block scopes filteredNew and optimizedFilter. When OptimizeFiltersUnion merges
            // the old and new filters, one queue call is made, otherwise two calls are made, with
            // the old and new filters separately.
            return $@"{{
                    var filteredNew = filterLoadInsertIntoQueueOnChangedItems{uniqueName}(inserted.Concat(updated));
                    {filterType} optimizedFilter;
                    if (KeepSynchronizedHelper.OptimizeFiltersUnion(filteredNew, filterInsertIntoQueueOnChangedItems{uniqueName}Old, out optimizedFilter))
                        _domRepository.{target.Module.Name}.{target.Name}.{InsertIntoQueueCodeGenerator.RecomputeFunctionName(info.InsertIntoQueue.EntityComputedFrom)}(optimizedFilter);
                    else
                    {{
                        _domRepository.{target.Module.Name}.{target.Name}.{InsertIntoQueueCodeGenerator.RecomputeFunctionName(info.InsertIntoQueue.EntityComputedFrom)}(filterInsertIntoQueueOnChangedItems{uniqueName}Old);
                        _domRepository.{target.Module.Name}.{target.Name}.{InsertIntoQueueCodeGenerator.RecomputeFunctionName(info.InsertIntoQueue.EntityComputedFrom)}(filteredNew);
                    }}
                }}

                ";
        }
    }
}
