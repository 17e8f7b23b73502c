/*
 * Checks what the plug-in adds to a built model: text in the generated code, types and property
 * types in the compiled assembly, code builder tags rendered on their own, and build failures for
 * invalid models. Most tests read the build that TestApplication.Demo returns. The failure tests
 * instead add concepts to a fresh DemoModel.Concepts() list and build it through
 * TestApplication.Build, expecting DslSyntaxException. Render evaluates a generator's tag for a
 * new DataStructureInfo in module Demo and passes the result through the build's CodeBuilder, so
 * the assertions see the code held at that tag.
 */
using Example;
using Rhetos.Compiler;
using Rhetos.Dom.DefaultConcepts;
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using Rhetos.ElasticSearch.Dsl;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Rhetos.ElasticSearch.Tests
{
    public class BuildTests
    {
        private static RhetosBuild Build => TestApplication.Demo;

        private static string Render(CsTag<DataStructureInfo> tag, string name) =>
            Build.CodeBuilder.Render(tag.Evaluate(new DataStructureInfo { Module = new ModuleInfo { Name = "Demo" }, Name = name }));

        [Fact]
        public void ElasticIndexGeneratesFieldNamesQueueAndIndexInfo()
        {
            // Each index property should map to a lowercase field name: Title to "title", and the
            // reference Author, generated as AuthorID, to "authorid". Both are expected to be
            // followed directly by the property's attribute tag.
            Assert.Contains("[Nest.PropertyName(\"title\")]/*PropertyAttribute Demo.BookIndex.Title*/", Build.GeneratedCode);
            Assert.Contains("[Nest.PropertyName(\"authorid\")]/*PropertyAttribute Demo.BookIndex.AuthorID*/", Build.GeneratedCode);
            // The queue is checked as a compiled type, so the generated class must really
            // implement IElasticQueueItem, not just name it.
            Assert.True(typeof(IElasticQueueItem).IsAssignableFrom(Build.Assembly.GetType("Demo.BookIndexElasticQueue")));
            // The index entry is keyed by the index's full name and names Demo.Book as the source
            // entity, the index itself as data source, its queue, and ItemID as the order.
            Assert.Contains("{ \"Demo.BookIndex\", new IndexInfo { Source = \"Demo.Book\", DataSource = \"Demo.BookIndex\", Queue = \"Demo.BookIndexElasticQueue\", Order = \"ItemID\"", Build.GeneratedCode);

            // The queue's repository members carry the insert method that copies index rows into
            // the queue, taking an optional load filter and the IDs of deleted items.
            var queueMethod = Render(RepositoryHelper.RepositoryMembers, "BookIndexElasticQueue");
            Assert.Contains("public void InsertIntoQueueFromBookIndex(object filterLoad = null, IEnumerable<Guid?> deletedIds = null)", queueMethod);
            Assert.Contains("IndexName = \"Demo.BookIndex\"", queueMethod);
        }

        [Fact]
        public void ChangesOfBaseEntityQueueIndexing()
        {
            // Book gets a filter that turns changed items into Guid[] IDs, as
            // ChangesOnBaseItemMacro's FilterFormula does, and on save it hands that filter to the
            // queue's insert method.
            Assert.Contains("Func<IEnumerable<Common.Queryable.Demo_Book>, Guid[]> filterLoadInsertIntoQueueOnChangedItemsBookIndexElasticQueue",
                Render(WritableOrmDataStructureCodeGenerator.OldDataLoadedTag, "Book"));
            Assert.Contains("_domRepository.Demo.BookIndexElasticQueue.InsertIntoQueueFromBookIndex(optimizedFilter);",
                Render(WritableOrmDataStructureCodeGenerator.OnSaveTag1, "Book"));
        }

        [Fact]
        public void ElasticSearchGeneratesSearchFunctionAndResult()
        {
            var function = Build.Assembly.GetType("Demo.BookIndexElasticSearch");
            // Assert.Equal compares the two sequences element by element, so each type must match
            // the property named at the same position: the paging and sort parameters, Ids, and
            // one ID list per filtered property.
            Assert.Equal(
                new[] { typeof(int?), typeof(int?), typeof(string), typeof(List<Guid>), typeof(List<Guid>), typeof(List<Guid>) },
                new[] { "Skip", "Take", "Sort", "Ids", "TagsIDList", "AuthorIDList" }.Select(name => function.GetProperty(name).PropertyType));
            var result = Build.Assembly.GetType("Demo.BookIndexElasticSearchResult");
            Assert.Equal(typeof(List<>).MakeGenericType(Build.Assembly.GetType("Demo.BookIndex")), result.GetProperty("Data").PropertyType);
            Assert.Equal(typeof(int?), result.GetProperty("Total").PropertyType);
        }

        [Fact]
        public void ElasticKeywordAndAnalyzersGiveMappingAttributesAndFilterParser()
        {
            // A keyword property gets only its field name, while text properties name their
            // analyzer before it.
            Assert.Contains("[Nest.Keyword][Nest.PropertyName(\"name\")]", Build.GeneratedCode);
            Assert.Contains("[Nest.Text(Analyzer = \"pattern_lowercase\")][Nest.PropertyName(\"code\")]", Build.GeneratedCode);
            Assert.Contains("[Nest.Text(Analyzer = \"whitespace_lowercase\")][Nest.PropertyName(\"tags\")]", Build.GeneratedCode);
            // Only the pattern analyzer parses filters; the whitespace analyzer changes indexing only.
            Assert.Contains("parameter.Code = pattern_lowercaseAnalyzer.ParseFilter(parameter.Code);", Build.GeneratedCode);
            // The whitespace analyzer's name must not appear anywhere in the generated code, so no
            // filter parser is made for it.
            Assert.DoesNotContain("whitespace_lowercaseAnalyzer", Build.GeneratedCode);
        }

        [Fact]
        public void PreparedQueryRunsBeforePagingAndAdditionalQueryAfterFilters()
        {
            var code = Build.GeneratedCode;
            // IndexOf gives -1 for a missing marker, so prepared >= 0 with the strict chain makes
            // all four present. Each later index must exceed one that is at least 0, and only
            // first occurrences are compared.
            int prepared = code.IndexOf("//SortByNameByDefault"), paging = code.IndexOf("query.Sort(parameter.Sort);"),
                parser = code.IndexOf("pattern_lowercaseAnalyzer.ParseFilter"), additional = code.IndexOf("//TextCodePagesAndDate");
            Assert.True(prepared >= 0 && prepared < paging && paging < parser && parser < additional);
        }

        [Fact]
        public void ElasticSearchModuleDeclaresComparedValueAndIndexItemsAction()
        {
            // These types come from the plug-in's ElasticSearch module, which the build adds
            // without the Demo model declaring it.
            Assert.True(typeof(IComparedValue).IsAssignableFrom(Build.Assembly.GetType("ElasticSearch.ComparedValue")));
            var action = Build.Assembly.GetType("ElasticSearch.ElasticIndexItems");
            Assert.Equal(typeof(List<Guid?>), action.GetProperty("DeletedIds").PropertyType);
            Assert.NotNull(Build.Assembly.GetType("ElasticSearch.ElasticIndexItems_Repository").GetMethod("Execute"));
        }

        private static void BuildWith(Func<List<IConceptInfo>, ElasticIndexInfo, IEnumerable<IConceptInfo>> extraConcepts)
        {
            // Concepts() is expected to give a new list on each call, since AddRange changes it
            // and the shared demo build must stay unchanged.
            var concepts = DemoModel.Concepts();
            // Single() fails the test unless the demo model has exactly one ElasticIndexInfo.
            concepts.AddRange(extraConcepts(concepts, concepts.OfType<ElasticIndexInfo>().Single()));
            TestApplication.Build(concepts);
        }

        [Fact]
        public void ElasticWhereFiltersRefusePropertiesOfOtherTypes()
        {
            // Title is a text property, so ElasticWhereAny on it must fail, and the message must
            // name Demo.BookIndex.Title.
            var anyOnText = Assert.Throws<DslSyntaxException>(() => BuildWith((concepts, index) =>
                new IConceptInfo[] { new ElasticWhereAnyInfo { BrowseTakeProperty = new BrowseTakeNamedPropertyInfo { Browse = index, Name = "Title" } } }));
            Assert.Contains("Demo.BookIndex.Title", anyOnText.Message);
            // Author is the model's reference property, which ElasticWhereAll must also refuse.
            Assert.Throws<DslSyntaxException>(() => BuildWith((concepts, index) =>
                new IConceptInfo[] { new ElasticWhereAllInfo { BrowseTakeProperty = concepts.OfType<BrowseTakeNamedPropertyInfo>().Single(x => x.Name == "Author") } }));
        }

        [Fact]
        public void ElasticSearchRefusesDataStructureThatIsNotQueryable()
        {
            Assert.Throws<DslSyntaxException>(() => BuildWith((concepts, index) =>
            {
                // A plain DataStructureInfo has no query to search, so attaching ElasticSearch to
                // it must fail the build.
                var parameters = new DataStructureInfo { Module = index.Module, Name = "Parameters" };
                return new IConceptInfo[] { parameters, new ElasticSearchInfo { DataStructure = parameters, ElasticIndex = index } };
            }));
        }
    }
}
