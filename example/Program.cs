/*
 * Builds the example model with the plug-in and prints the generated code, plus the queue and save
 * excerpts rendered from their tags. It then reads appsettings.json into the container's settings
 * and inserts the sample books. Indexing runs three ways: by IDs, through the ElasticIndexItems
 * action with a filter, and from the queue. After each step the queue row count is printed. Then
 * come searches, a database-versus-index comparison and the deletion of the index.
 */
using Autofac;
using Microsoft.Extensions.Configuration;
using Rhetos;
using Rhetos.Dom.DefaultConcepts;
using Rhetos.Dsl.DefaultConcepts;
using Rhetos.ElasticSearch;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Example
{
    /// <summary>
    /// Does the platform's part for the example application: builds its model with the plug-in, prints the
    /// generated code, and runs the plug-in's jobs against the Elasticsearch node that appsettings.json names.
    /// </summary>
    public static class Program
    {
        private const string Index = "Demo.BookIndex";

        public static void Main()
        {
            var build = RhetosBuild.Run(DemoModel.Concepts(), typeof(RhetosElasticClient).Assembly);
            Section("Generated code");
            Console.WriteLine(build.GeneratedCode);
            // These concepts are built only to name the data structures whose tags are rendered
            // below.
            var book = new DataStructureInfo { Module = new ModuleInfo { Name = "Demo" }, Name = "Book" };
            var queue = new DataStructureInfo { Module = book.Module, Name = "BookIndexElasticQueue" };
            Section("Queue method, in the repository of Demo.BookIndexElasticQueue");
            Console.WriteLine(build.CodeBuilder.Render(RepositoryHelper.RepositoryMembers.Evaluate(queue)));
            Section("Save method of Demo.Book: after the old data is loaded, and on save");
            Console.WriteLine(build.CodeBuilder.Render(WritableOrmDataStructureCodeGenerator.OldDataLoadedTag.Evaluate(book)));
            Console.WriteLine(build.CodeBuilder.Render(WritableOrmDataStructureCodeGenerator.OnSaveTag1.Evaluate(book)));

            // Configuration sections show up with null values in AsEnumerable, so they are dropped
            // and only leaf settings reach the container.
            var settings = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build()
                .AsEnumerable().Where(setting => setting.Value != null).ToDictionary(setting => setting.Key, setting => setting.Value);
            var app = new DemoApplication(build, settings);

            var sample = new SampleBooks(app);
            var books = sample.Books;
            var queueRows = app.Container.Resolve<GenericRepositories>().GetGenericRepository(Index + "ElasticQueue");

            Section("Indexing");
            // Indexes the first two books by ID, The Hobbit and The Lord of the Rings.
            app.Client.IndexItems(Index, new[] { books[0].ID, books[1].ID });
            Console.WriteLine($"IndexItems by IDs: 2 books indexed, {queueRows.Load(null).Count} left in the queue.");
            // Skip(2).Take(1) gives the ID of Emma alone, so the "In" filter selects only that
            // book.
            var filterJson = PublicExtensions.SerializeFilter(new FilterCriteria { Property = "ID", Operation = "In", Value = books.Skip(2).Take(1).Select(item => item.ID) });
            // FilterObjectJson is non-empty and DeletedIds is null, so the action's script makes
            // only its IndexItems call with the filter JSON.
            app.Execute("ElasticSearch.ElasticIndexItems", new { IndexName = Index, FilterObjectJson = filterJson });
            Console.WriteLine($"ElasticIndexItems with filter {filterJson}: {queueRows.Load(null).Count} left in the queue.");
            // Handles whatever the queue still holds after the two steps above.
            app.Client.IndexQueuedItems(Index);
            Console.WriteLine($"IndexQueuedItems: {queueRows.Load(null).Count} left in the queue.");

            Section("Searches");
            // Search catches UserException and FrameworkException, so a case that fails prints its
            // message and the later cases still run.
            Search(app, "Text 'hobb'", new { Text = "hobb" });
            Search(app, "Text 'the \"of the rings\"'", new { Text = "the \"of the rings\"" });
            Search(app, "Author Tolkien (ElasticWhereAny)", new { AuthorIDList = new List<Guid> { sample.Tolkien } });
            Search(app, "Tags classic and romance (ElasticWhereAll)", new { TagsIDList = new List<Guid> { sample.Classic, sample.Romance } });
            Search(app, "Code '12/3' (pattern analyzer)", new { Code = "12/3" });
            // With the sample rows, The Hobbit (310 pages, 1937) and The Lord of the Rings (1178,
            // 1954) meet both bounds. Emma (1815) and Persuasion (249 pages) do not.
            Search(app, "At least 300 pages, published from 1900", new { MinPages = 300, PublishedFrom = new DateTime(1900, 1, 1) });
            // An empty Sort takes the prepared query's default, "Name".
            Search(app, "Default sort by Name, an ICU collation keyword", new { });
            // By pages descending the order is 1178, 474, 310, 249, so skipping 2 and taking 2
            // gives The Hobbit and Persuasion.
            Search(app, "Sorted by Pages desc, skip 2, take 2", new { Sort = "Pages desc", Skip = 2, Take = 2 });
            Search(app, "Take 5000", new { Take = 5000 });
            Search(app, "Sort 'Pages up'", new { Sort = "Pages up" });

            Section("CompareElasticValues after The Hobbit's pages changed in the database");
            books[0].GetType().GetProperty("Pages").SetValue(books[0], 320);
            // `AreEqual != true` also keeps values whose AreEqual is null.
            foreach (var value in app.Client.CompareElasticValues(Index, books[0].ID).Where(value => value.AreEqual != true))
                Console.WriteLine($"{value.PropertyName}: database {value.DatabaseValue}, Elasticsearch {value.ElasticValue}");

            Section("DeleteIndex");
            app.Client.DeleteIndex(Index);
            // The index in Elasticsearch carries the environment as a prefix and is lower-cased,
            // for example "<environment>.demo.bookindex".
            var indexName = $"{app.Container.Resolve<EnvironmentProvider>().Environment}.{Index}".ToLower();
            Console.WriteLine($"Index {indexName} exists: {app.Client.ElasticClient.Indices.Exists(indexName).Exists}");
        }

        private static void Section(string title) => Console.WriteLine($"\n===== {title} =====\n");

        private static void Search(DemoApplication app, string title, object parameters)
        {
            try
            {
                // The search function is Demo.BookIndexElasticSearch. Its result is read
                // dynamically for Total and for the Title of each item in Data.
                var result = app.Execute(Index + "ElasticSearch", parameters);
                Console.WriteLine($"{title}: Total {result.Total}: {string.Join(", ", ((IEnumerable<dynamic>)result.Data).Select(item => item.Title))}");
            }
            catch (Exception ex) when (ex is UserException || ex is FrameworkException)
            {
                Console.WriteLine($"{title}: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
