/*
 * Adds to the target entity's repository a method that queues indexing work instead of computing
 * in place. The method serializes a load filter and enqueues an ElasticIndexItems background
 * action naming the index and any deleted IDs. RecomputeFunctionName is shared so other generators
 * can call that method.
 */
using Rhetos.Compiler;
using Rhetos.Dom.DefaultConcepts;
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using Rhetos.ElasticSearch.Dsl.Computations;
using Rhetos.Extensibility;
using System.ComponentModel.Composition;

namespace Rhetos.ElasticSearch.Dom
{
	[Export(typeof(IConceptCodeGenerator))]
	[ExportMetadata(MefProvider.Implements, typeof(InsertIntoQueueInfo))]
	public class InsertIntoQueueCodeGenerator : IConceptCodeGenerator
	{
		public void GenerateCode(IConceptInfo conceptInfo, ICodeBuilder codeBuilder)
		{
			var info = (InsertIntoQueueInfo)conceptInfo;

			var target = info.EntityComputedFrom.Target;
			codeBuilder.InsertCode(Code(info), RepositoryHelper.RepositoryMembers, target);
		}
		private static string Code(InsertIntoQueueInfo info)
		{
			var keyProperties = ConceptInfoHelper.GetKeyProperties(info.EntityComputedFrom.Target);
			var name = RecomputeFunctionName(info.EntityComputedFrom);
			// A null filter defaults to FilterAll, so a call without arguments queues every item.
			// deletedIds becomes a list or stays null.
			return $@"public void {name}(object filterLoad = null, IEnumerable<Guid?> deletedIds = null)
        {{
            filterLoad = filterLoad ?? new FilterAll();
			var filterObjectJson = Rhetos.ElasticSearch.PublicExtensions.SerializeFilter(filterLoad);

			_backgroundJobs.EnqueueAction(new ElasticSearch.ElasticIndexItems
			{{
				IndexName = ""{info.Dependency_ElasticIndex.FullName}"",
				FilterObjectJson = filterObjectJson,
				DeletedIds = deletedIds?.ToList()
			}}, false, true);
        }}
        
        ";
		}
		/// <summary>
		/// Joins a fixed prefix with the source name and drops the module when it matches the
		/// target's module. For example, source Sales.Order with a target in Sales gives
		/// InsertIntoQueueFromOrder.
		/// </summary>
		public static string RecomputeFunctionName(Rhetos.Dsl.DefaultConcepts.EntityComputedFromInfo info)
		{
			return "InsertIntoQueueFrom" + DslUtility.NameOptionalModule(info.Source, info.Target.Module);
		}
	}
}
