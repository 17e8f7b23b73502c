/*
 * Runs the search library against a built demo application and a shared Elasticsearch node. Each
 * test starts an application with its own index environment and four sample books, all of them
 * waiting in the index queue. Tests index items by id, by serialized filter or from the queue,
 * then read the results back through the generated search function, raw query strings, the JSON
 * query builder and value comparison. Some tests add concepts to the demo model, build a separate
 * application and reach it through a second instance made with the private constructor.
 */
using Autofac;
using Example;
using Rhetos.Dom.DefaultConcepts;
using Rhetos.Dsl.DefaultConcepts;
using Rhetos.ElasticSearch.Dsl;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Rhetos.ElasticSearch.Tests
{
    public class RunTimeTests
    {
        /// <summary>
        /// Name of the index data structure. The queue entity and the search function are named by
        /// appending ElasticQueue and ElasticSearch to it.
        /// </summary>
        private const string Index = "Demo.BookIndex";
        private readonly DemoApplication _app;
        private readonly SampleBooks _sample;
        private readonly Guid[] _ids;

        /// <summary>
        /// Each test instance starts a fresh application with its own data and environment name, so
        /// tests don't see each other's queue rows or indices.
        /// </summary>
        public RunTimeTests() : this(TestApplication.Start())
        {
        }

        /// <summary>
        /// Lets tests that build a modified model wrap their own application and reuse Queued,
        /// Search and the sample ids on it.
        /// </summary>
        private RunTimeTests(DemoApplication app)
        {
            _app = app;
            _sample = new SampleBooks(app);
            // Sample ids in creation order, as the assertions rely on: 0 The Hobbit, 1 The Lord of
            // the Rings, 2 Emma, 3 Persuasion.
            _ids = _sample.Books.Select(book => book.ID).ToArray();
        }

        /// <summary>
        /// ItemIDs still waiting in the index queue. Indexing takes rows off it, so after a subset
        /// is indexed, only the rest remain.
        /// </summary>
        private IEnumerable<Guid> Queued() => _app.Container.Resolve<GenericRepositories>()
            .GetGenericRepository<IElasticQueueItem>(Index + "ElasticQueue").Load(null).Select(item => item.ItemID.Value);

        /// <summary>
        /// The search function's result as "Total: titles".
        /// </summary>
        private string Search(object parameters)
        {
            var result = _app.Execute(Index + "ElasticSearch", parameters);
            return $"{result.Total}: {string.Join(", ", ((IEnumerable<dynamic>)result.Data).Select(item => (string)item.Title))}";
        }

        [Fact]
        public void IndexInfoProviderKnowsIndexAndRefusesUnknownNames()
        {
            var provider = _app.Container.Resolve<IIndexInfoProvider>();
            var info = provider.GetIndexInfo(Index);
            // The index reads from Demo.Book, serves as its own data source, has a queue named
            // after it, and claims queue rows in ItemID order by default.
            Assert.Equal(("Demo.Book", Index, Index + "ElasticQueue", "ItemID"), (info.Source, info.DataSource, info.Queue, info.Order));
            // Only index names are known; the name of the source entity is refused.
            Assert.Throws<FrameworkException>(() => provider.GetIndexInfo("Demo.Book"));
            Assert.NotNull(_app.Client);
        }

        [Fact]
        public void IndexItemsByIdsIndexesThemAndTakesThemOffTheQueue()
        {
            // Indexing two books by id removes exactly those two from the queue and leaves the
            // other two queued.
            _app.Client.IndexItems(Index, _ids.Take(2));
            Assert.Equal(_ids.Skip(2), Queued());
            Assert.Equal("2: The Hobbit, The Lord of the Rings", Search(new { }));
        }

        [Fact]
        public void ElasticIndexItemsActionIndexesBySerializedFilter()
        {
            // The filter selects only Emma through an in-list of ids. The action deserializes the
            // filter, loads the matching rows and indexes them.
            var filter = PublicExtensions.SerializeFilter(new FilterCriteria { Property = "ID", Operation = "in", Value = _ids.Where(id => id == _ids[2]) });
            _app.Execute("ElasticSearch.ElasticIndexItems", new { IndexName = Index, FilterObjectJson = filter });
            Assert.Equal("1: Emma", Search(new { }));
            Assert.DoesNotContain(_ids[2], Queued());
            // A text value stays text, and a null value stays null.
            Assert.Equal("Emma", ((FilterCriteria)PublicExtensions.SerializeFilter(new FilterCriteria { Property = "Title", Operation = "equals", Value = "Emma" }).DeserializeFilter()).Value);
            Assert.Null(((FilterCriteria)PublicExtensions.SerializeFilter(new FilterCriteria { Property = "Code", Operation = "equals" }).DeserializeFilter()).Value);
        }

        [Fact]
        public void IndexQueuedItemsIndexesOneBatchInQueueOrder()
        {
            _app.Client.IndexQueuedItems(Index, 2);
            // With the default ItemID queue order, a batch of 2 claims the two smallest ids. The
            // search goes by Ids because which books these are depends on random guids.
            var claimed = _ids.OrderBy(id => id).Take(2).ToList();
            Assert.Equal(_ids.Except(claimed), Queued());
            Assert.StartsWith("2: ", Search(new { Ids = claimed }));
        }

        [Fact]
        public void QueueSourceAndOrderOverrideChooseTheClaimedRows()
        {
            var concepts = DemoModel.Concepts();
            var index = concepts.OfType<ElasticIndexInfo>().Single();
            var urgent = new DataStructureInfo { Module = index.Module, Name = "UrgentQueue" };
            // Adds an UrgentQueue entity with the queue columns, makes it the queue that the index
            // claims from, and orders claims by newest Timestamp first.
            concepts.AddRange(new Rhetos.Dsl.IConceptInfo[]
            {
                urgent,
                new GuidPropertyInfo { DataStructure = urgent, Name = "ItemID" },
                new GuidPropertyInfo { DataStructure = urgent, Name = "Handle" },
                new DateTimePropertyInfo { DataStructure = urgent, Name = "Timestamp" },
                new QueueSourceInfo { ElasticIndex = index, QueueSource = "Demo.UrgentQueue" },
                new QueueOrderOverrideInfo { ElasticIndex = index, Order = "Timestamp DESC" },
            });
            var test = new RunTimeTests(TestApplication.Start(TestApplication.Build(concepts)));
            var queue = test._app.Container.Resolve<GenericRepositories>().GetGenericRepository<IElasticQueueItem>(Index + "ElasticQueue").Load(null);
            // Copies the first two rows of the normal queue into UrgentQueue, so only those two
            // books can be claimed from it.
            test._app.Insert("Demo.UrgentQueue", queue.Take(2).Select(row => (object)new { row.ID, row.ItemID, row.Timestamp }).ToArray());

            // Of the two urgent rows, the newer one.
            test._app.Client.IndexQueuedItems(Index, 1);
            Assert.Equal("1: The Lord of the Rings", test.Search(new { }));
        }

        [Fact]
        public void SearchFunctionFiltersByTextAnyAllRangesCodeAndIds()
        {
            _app.Client.IndexItems(Index, _ids);
            // Text becomes prefix terms, so hobb matches The Hobbit, while a quoted phrase must
            // appear as written.
            Assert.Equal("1: The Hobbit", Search(new { Text = "hobb" }));
            Assert.Equal("1: The Lord of the Rings", Search(new { Text = "the \"of the rings\"" }));
            Assert.Equal("2: The Hobbit, The Lord of the Rings", Search(new { AuthorIDList = new List<Guid> { _sample.Tolkien } }));
            Assert.Equal("2: Emma, Persuasion", Search(new { TagsIDList = new List<Guid> { _sample.Romance, _sample.Classic } }));
            Assert.Equal("1: The Hobbit", Search(new { Code = "-12/3" }));
            // Both range conditions must hold: at least 400 pages and published from 1900 leaves
            // only The Lord of the Rings.
            Assert.Equal("1: The Lord of the Rings", Search(new { MinPages = 400, PublishedFrom = new DateTime(1900, 1, 1) }));
            Assert.Equal("1: Persuasion", Search(new { Ids = new List<Guid> { _ids[3] } }));
        }

        [Fact]
        public void SearchFunctionSortsByCollationAndPages()
        {
            _app.Client.IndexItems(Index, _ids);
            Assert.Equal("4: Emma, The Hobbit, The Lord of the Rings, Persuasion", Search(new { }));
            // Sorting by Pages descending, skipping one and taking two returns the second and
            // third thickest books, while Total still counts all four matches.
            Assert.Equal("4: Emma, The Hobbit", Search(new { Sort = "Pages desc", Skip = 1, Take = 2 }));
        }

        [Fact]
        public void SearchOnSourceEntityReloadsItsRowsInIndexOrder()
        {
            var concepts = DemoModel.Concepts();
            var index = concepts.OfType<ElasticIndexInfo>().Single();
            // Attaching the search to the Demo.Book entity generates a Demo.BookElasticSearch
            // function that returns entity rows instead of index documents.
            concepts.Add(new ElasticSearchInfo { DataStructure = index.Source, ElasticIndex = index });
            var test = new RunTimeTests(TestApplication.Start(TestApplication.Build(concepts)));
            test._app.Client.IndexItems(Index, test._ids);
            // Emma is indexed but is not a Demo.Book row.
            test._app.Insert("Demo.Book", new[] { 0, 3, 1 }.Select(i => (object)new { ID = test._ids[i] }).ToArray());

            // Total counts all four indexed hits, but only three rows come back because Emma has
            // no Demo.Book row. The remaining rows keep the index's Pages desc order, giving 1, 0,
            // 3.
            var result = test._app.Execute("Demo.BookElasticSearch", new { Sort = "Pages desc" });
            Assert.Equal(4, (int)result.Total);
            Assert.Equal(new[] { test._ids[1], test._ids[0], test._ids[3] }, ((IEnumerable<dynamic>)result.Data).Select(book => (Guid)book.ID));
        }

        /// <summary>
        /// The titles that a raw query string over all fields of the index finds, sorted by Pages.
        /// </summary>
        private string QueryString<TIndex>(string queryString) where TIndex : class =>
            string.Join(", ", _app.Client.Search(new ElasticQuery<TIndex>().Where(q => q.QueryString(queryString)).Sort("Pages")).Data.Select(item => (string)((dynamic)item).Title));

        [Fact]
        public void QueryStringSearchesTheFieldNamedBeforeAClause()
        {
            _app.Client.IndexItems(Index, _ids);
            // QueryString is generic over the index type, which exists only in the built assembly,
            // so it is called through reflection with that type.
            var search = GetType().GetMethod(nameof(QueryString), BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(_app.Build.Assembly.GetType(Index));
            string Find(string queryString) => (string)search.Invoke(this, new object[] { queryString });

            // A field name before a colon limits the clause to that field, so 12* matches codes
            // but no title. A clause on an unknown field finds nothing, and with AND as the
            // default operator the whole query is then empty.
            Assert.Equal("The Hobbit, The Lord of the Rings", Find("code:12*"));
            Assert.Equal("The Lord of the Rings", Find("title:\"of the\""));
            Assert.Equal("", Find("title:12*"));
            Assert.Equal("", Find("title:hobbit missing:hobbit"));
        }

        /// <summary>
        /// Query type with no index behind it, used only to build request JSON.
        /// </summary>
        private class Book
        {
            public string Name { get; set; }
        }

        [Fact]
        public void QueryJsonStringShowsRequestAndRefusesTooLargeTake()
        {
            // Property names are lowercased in the request, the text becomes the prefix query ab*
            // with AND as the default operator, and track_total_hits asks for an exact total.
            var json = _app.Client.ToQueryJsonString(new ElasticQuery<Book>().Where(q => q.Where(f => f.Name, "ab")).Sort("Name desc").Take(5));
            Assert.Equal("{\"query\":{\"query_string\":{\"default_operator\":\"and\",\"fields\":[\"name\"],\"query\":\"ab*\"}},"
                + "\"size\":5,\"sort\":[{\"name\":{\"order\":\"desc\"}}],\"track_total_hits\":true}", json);
            // A Take of 1001 is refused with a user error.
            Assert.Throws<UserException>(() => _app.Client.ToQueryJsonString(new ElasticQuery<Book>().Take(1001)));
        }

        [Fact]
        public void CompareElasticValuesShowsPropertiesChangedSinceIndexing()
        {
            _app.Client.IndexItems(Index, _ids.Take(3));
            // Setting Pages on the sample book object after indexing makes the database value 320
            // differ from the indexed 310.
            _sample.Books[0].GetType().GetProperty("Pages").SetValue(_sample.Books[0], 320);
            // AreEqual is nullable, so anything but true counts as a difference.
            var differences = _app.Client.CompareElasticValues(Index, _ids[0]).Where(value => value.AreEqual != true);
            Assert.Equal(new[] { "Pages 320 310" }, differences.Select(value => $"{value.PropertyName} {value.DatabaseValue} {value.ElasticValue}"));
            // A book missing from the index differs in every property.
            Assert.DoesNotContain(_app.Client.CompareElasticValues(Index, _ids[3]), value => value.AreEqual == true);
        }

        [Fact]
        public void DeleteIndexRemovesIndexOfTheEnvironment()
        {
            _app.Client.IndexItems(Index, _ids);
            // The physical index name is the environment name followed by the lowercased index
            // name.
            var indexName = _app.Container.Resolve<EnvironmentProvider>().Environment + ".demo.bookindex";
            Assert.True(_app.Client.ElasticClient.Indices.Exists(indexName).Exists);
            _app.Client.DeleteIndex(Index);
            Assert.False(_app.Client.ElasticClient.Indices.Exists(indexName).Exists);
        }
    }
}
