/*
 * Extension methods for building NEST queries on QueryContainerDescriptor. String filters become
 * query_string queries after escaping and wildcard conversion, Guids are matched as lowercase
 * strings through terms or match queries, and dates and numbers become range queries with optional
 * bounds. Join combines several queries into one. The RhetosElasticClient overloads take the index
 * name from a type's full name, or drop null IDs, before delegating to the client.
 */
using Nest;
using Rhetos.ElasticSearch;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Rhetos.Dom.DefaultConcepts
{
    public static class ElasticExtensions
    {
        public static QueryContainer Where<T>(this QueryContainerDescriptor<T> searchDescriptor, System.Linq.Expressions.Expression<Func<T, object>> field, string value) where T : class
        {
            // ToQueryString escapes the text and turns it into prefix wildcards and quoted
            // phrases; with the And operator, every resulting term must match.
            value = value.ToQueryString();
            return searchDescriptor.QueryString(q => q.Fields(field).Query(value).DefaultOperator(Operator.And));
        }

        public static QueryContainer Where<T>(this QueryContainerDescriptor<T> searchDescriptor, System.Linq.Expressions.Expression<Func<T, object>> field, bool? value) where T : class
        {
            return searchDescriptor.Term(t => t.Field(field).Value(value));
        }

        public static string ToQueryString(this Guid value)
        {
            return value.ToString().ToLower();
        }

        /// <summary>
        /// Each element must have a value, because Value throws on a null element when the inner
        /// overload enumerates the IDs.
        /// </summary>
        public static QueryContainer WhereAny<T>(this QueryContainerDescriptor<T> searchDescriptor, System.Linq.Expressions.Expression<Func<T, object>> field, IEnumerable<Guid?> values) where T : class
        {
            return WhereAny(searchDescriptor, field, values.Select(x => x.Value));
        }

        public static QueryContainer WhereAny<T>(this QueryContainerDescriptor<T> searchDescriptor, System.Linq.Expressions.Expression<Func<T, object>> field, IEnumerable<Guid> values) where T : class
        {
            var terms = values.Select(x => x.ToQueryString()).ToList();
            return searchDescriptor.Terms(m => m.Field(field).Terms(terms));
        }

        public static QueryContainer WhereAll<T>(this QueryContainerDescriptor<T> searchDescriptor, System.Linq.Expressions.Expression<Func<T, object>> field, IEnumerable<Guid?> values) where T : class
        {
            return WhereAll(searchDescriptor, field, values.Select(x => x.Value));
        }

        /// <summary>
        /// Builds one match query from the space-separated IDs, with minimum_should_match set to
        /// their count. For example, three IDs require three matching terms. The values are
        /// enumerated twice, once for the query text and once for the count.
        /// </summary>
        public static QueryContainer WhereAll<T>(this QueryContainerDescriptor<T> searchDescriptor, System.Linq.Expressions.Expression<Func<T, object>> field, IEnumerable<Guid> values) where T : class
        {
            var query = string.Join(" ", values.Select(x => x.ToQueryString()).ToList());
            return searchDescriptor.Match(m => m.Field(field).Query(query).MinimumShouldMatch(values.Count()));
        }

        /// <summary>
        /// Either bound may be null to leave that side open, and both bounds are inclusive. Each
        /// date's kind is reset to Unspecified, which drops its UTC or local marking before it is
        /// sent.
        /// </summary>
        public static QueryContainer WhereRange<T>(this QueryContainerDescriptor<T> searchDescriptor, System.Linq.Expressions.Expression<Func<T, object>> field, DateTime? fromDate, DateTime? toDate) where T : class
        {
            return searchDescriptor.DateRange(r =>
            {
                r = r.Field(field);

                if (fromDate.HasValue)
                    r = r.GreaterThanOrEquals(DateTime.SpecifyKind(fromDate.Value, DateTimeKind.Unspecified));

                if (toDate.HasValue)
                    r = r.LessThanOrEquals(DateTime.SpecifyKind(toDate.Value, DateTimeKind.Unspecified));

                return r;
            });
        }

        public static QueryContainer WhereRange<T>(this QueryContainerDescriptor<T> searchDescriptor, System.Linq.Expressions.Expression<Func<T, object>> field, int? fromValue, int? toValue) where T : class
        {
            return searchDescriptor.Range(r =>
            {
                r = r.Field(field);

                if (fromValue.HasValue)
                    r = r.GreaterThanOrEquals(fromValue);

                if (toValue.HasValue)
                	r = r.LessThanOrEquals(toValue);

                return r;
            });
        }
        
        /// <summary>
        /// Decimal bounds are converted to double because this numeric range takes doubles, so very
        /// precise decimals may round.
        /// </summary>
        public static QueryContainer WhereRange<T>(this QueryContainerDescriptor<T> searchDescriptor, System.Linq.Expressions.Expression<Func<T, object>> field, decimal? fromValue, decimal? toValue) where T : class
        {
            return searchDescriptor.Range(r =>
            {
                r = r.Field(field);

                if (fromValue.HasValue)
                    r = r.GreaterThanOrEquals(Convert.ToDouble(fromValue));

                if (toValue.HasValue)
                    r = r.LessThanOrEquals(Convert.ToDouble(toValue));

                return r;
            });
        }

        /// <summary>
        /// Escapes each listed query_string special character with a backslash, closes an
        /// unbalanced quote, and then adds wildcards. Backslash is first in the list, so the
        /// backslashes added for later characters are not escaped again. For example, "a:b" becomes
        /// "a\:b*".
        /// </summary>
        public static string ToQueryString(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;
            else
            {
                value = "\\+-=&|!(){}[]^~:/".Aggregate(value, (current, specialCharacter) => current.Replace(specialCharacter.ToString(), $@"\{specialCharacter}"));
                var count = value.Count(x => x == '"');
                if (count % 2 != 0)
                    value += '"';
                return value.ToPhraseAndWildcardString();
            }
        }

        /// <summary>
        /// Splitting on quotes gives segments that alternate between outside and inside a quote; an
        /// empty segment is skipped but still flips the alternation. Words outside quotes each get
        /// a trailing "*", and segments inside quotes stay as exact phrases. For example, red "big
        /// car" blue gives red* "big car" blue*.
        /// </summary>
        public static string ToPhraseAndWildcardString(this string text)
        {
            var sb = new StringBuilder();
            var isMatch = false;
            var terms = text.Split('"');

            foreach (var term in terms)
            {
                if (term != string.Empty)
                {
                    if (isMatch)
                        sb.Append("\"" + term + "\"");
                    else
                        sb.Append(string.Join(" ", term.Split(' ').Select(x => !string.IsNullOrWhiteSpace(x) ? x + "*" : x)));
                }

                isMatch = !isMatch;
            }
            if (!isMatch)
                sb.Append("\"");

            return sb.ToString();
        }

        public static QueryContainer QueryString<T>(this QueryContainerDescriptor<T> searchDescriptor, string value, Operator defaultOperator = Operator.And) where T : class
        {
            return searchDescriptor.QueryString(q => q.Query(value).DefaultOperator(defaultOperator));
        }

        /// <summary>
        /// Folds left to right. The first query is kept as it is, and each later one is marked with
        /// unary + (a non-scoring NEST filter clause) and ANDed onto the result, so [a, b, c] gives
        /// a &amp;&amp; +b &amp;&amp; +c. An empty sequence yields null.
        /// </summary>
        public static QueryContainer Join(this IEnumerable<QueryContainer> queryContainers)
        {
            return queryContainers.Aggregate((QueryContainer)null, (current, queryContainer) => current != null ? current && +queryContainer : queryContainer);
        }

        public static void DeleteIndex<TIndex>(this RhetosElasticClient client)
        {
            client.DeleteIndex(typeof(TIndex).FullName);
        }

        /// <summary>
        /// Null IDs are dropped, not passed on.
        /// </summary>
        public static void IndexItems(this RhetosElasticClient client, string elasticIndexName, IEnumerable<Guid?> ids)
        {
            client.IndexItems(elasticIndexName, ids.Where(x => x.HasValue).Select(x => x.Value));
        }

        public static void IndexItems<TIndex>(this RhetosElasticClient client, IEnumerable<Guid?> ids)
        {
            client.IndexItems(typeof(TIndex).FullName, ids.Where(x => x.HasValue).Select(x => x.Value));
        }

        public static void IndexItems<TIndex>(this RhetosElasticClient client, IEnumerable<Guid> ids)
        {
            client.IndexItems(typeof(TIndex).FullName, ids);
        }

        public static void IndexQueuedItems<TIndex>(this RhetosElasticClient client, int? batchSize = null)
        {
            client.IndexQueuedItems(typeof(TIndex).FullName, batchSize);
        }
    }
}
