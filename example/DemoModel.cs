/*
 * Builds the concept list for the example model: a Demo module with Author and Book entities, and
 * a BookIndex Elasticsearch index that takes its rows from Book. A search is defined on that
 * index, and its function gets four extra parameters. Four browse-take properties name the index
 * properties that carry the filter, keyword and analyzer concepts. The prepared and additional
 * queries are C# text inserted into the generated search code.
 */
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using Rhetos.ElasticSearch;
using Rhetos.ElasticSearch.Dsl;
using System.Collections.Generic;

namespace Example
{
    /// <summary>
    /// The example application's model: the concepts that its DSL scripts would give the platform.
    /// </summary>
    public static class DemoModel
    {
        public static List<IConceptInfo> Concepts()
        {
            var module = new ModuleInfo { Name = "Demo" };
            var author = new EntityInfo { Module = module, Name = "Author" };
            var book = new EntityInfo { Module = module, Name = "Book" };
            // Source is the data the index is built from; ElasticIndexInfoCodeGenerator writes its
            // full name, "Demo.Book", into the index's IndexInfo entry.
            var index = new ElasticIndexInfo { Module = module, Name = "BookIndex", Source = book };
            var search = new ElasticSearchInfo { DataStructure = index, ElasticIndex = index };
            // The search function's data structure, which the ShortString, Integer and DateTime
            // properties further down extend with the parameters Text, Code, MinPages and
            // PublishedFrom.
            var searchFunction = search.SearchFunctionPrototype();
            // Each name must match a property declared on the index below. ElasticWhereBaseInfo
            // resolves its Dependency_Property from Browse and Name, and CheckSemantics rejects a
            // property type that the filter does not allow.
            var takeAuthor = new BrowseTakeNamedPropertyInfo { Browse = index, Name = "Author" };
            var takeTags = new BrowseTakeNamedPropertyInfo { Browse = index, Name = "Tags" };
            var takeName = new BrowseTakeNamedPropertyInfo { Browse = index, Name = "Name" };
            var takeCode = new BrowseTakeNamedPropertyInfo { Browse = index, Name = "Code" };

            // Program passes AuthorIDList and TagsIDList to the search for the WhereAny filter on
            // Author and the WhereAll filter on Tags. Tags holds space-separated GUIDs and gets
            // the whitespace analyzer, and Code gets the pattern analyzer. The prepared query sets
            // Sort to "Name" when it is null or empty. The additional query adds a condition only
            // for a non-blank text or a non-null number or date, so an empty parameter object adds
            // none. Both ranges have a null upper bound, so they are open-ended.
            return new List<IConceptInfo>
            {
                module, author, book, index,
                new ShortStringPropertyInfo { DataStructure = index, Name = "Title" },
                new ShortStringPropertyInfo { DataStructure = index, Name = "Name" },
                new ShortStringPropertyInfo { DataStructure = index, Name = "Code" },
                new ReferencePropertyInfo { DataStructure = index, Name = "Author", Referenced = author },
                new LongStringPropertyInfo { DataStructure = index, Name = "Tags" },
                new IntegerPropertyInfo { DataStructure = index, Name = "Pages" },
                new DateTimePropertyInfo { DataStructure = index, Name = "Published" },
                takeAuthor, takeTags, takeName, takeCode,
                search,
                new ElasticWhereAnyInfo { BrowseTakeProperty = takeAuthor },
                new ElasticWhereAllInfo { BrowseTakeProperty = takeTags },
                new ElasticKeywordInfo { BrowseTakeProperty = takeName },
                new ElasticAnalyzerInfo { BrowseTakeProperty = takeTags, AnalyzerName = WhitespaceLowerCaseAnalyzer.AnalyzerName },
                new ElasticAnalyzerInfo { BrowseTakeProperty = takeCode, AnalyzerName = PatternLowerCaseAnalyzer.AnalyzerName },
                new ShortStringPropertyInfo { DataStructure = searchFunction, Name = "Text" },
                new ShortStringPropertyInfo { DataStructure = searchFunction, Name = "Code" },
                new IntegerPropertyInfo { DataStructure = searchFunction, Name = "MinPages" },
                new DateTimePropertyInfo { DataStructure = searchFunction, Name = "PublishedFrom" },
                new PrepareElasticQueryInfo
                {
                    ElasticSearch = search,
                    Name = "SortByNameByDefault",
                    Query = @"if (string.IsNullOrEmpty(parameter.Sort))
                    parameter.Sort = ""Name"";",
                },
                new AdditionalElasticQueryInfo
                {
                    ElasticSearch = search,
                    Name = "TextCodePagesAndDate",
                    Query = @"if (!string.IsNullOrWhiteSpace(parameter.Text))
                    query.Where(q => q.Where(f => f.Title, parameter.Text));
                if (!string.IsNullOrWhiteSpace(parameter.Code))
                    query.Where(q => q.Where(f => f.Code, parameter.Code));
                if (parameter.MinPages != null)
                    query.Where(q => q.WhereRange(f => f.Pages, parameter.MinPages, null));
                if (parameter.PublishedFrom != null)
                    query.Where(q => q.WhereRange(f => f.Published, parameter.PublishedFrom, null));",
                },
                new QueueOrderInfo { ElasticIndex = index, Order = "ItemID" },
            };
        }
    }
}
