/*
 * Builds a NEST search request in fluent steps. Where collects query containers produced from one
 * shared QueryContainerDescriptor, and Take, Skip and Sort record paging and ordering.
 * CompileQuery then applies all of these to a SearchDescriptor, joining the collected filters with
 * ElasticExtensions.Join so that every one must match. A sort given as an expression takes
 * precedence over one given as a string.
 */
using Nest;
using Rhetos.Dom.DefaultConcepts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhetos.ElasticSearch
{
    public class ElasticQuery<T> where T : class
    {
        private readonly QueryContainerDescriptor<T> _descriptor;
        /// <summary>
        /// Each Where call appends here; if Where was never called, Join yields a null query
        /// container.
        /// </summary>
        private readonly List<QueryContainer> _queries = new List<QueryContainer>();

        public ElasticQuery()
        {
            _descriptor = new QueryContainerDescriptor<T>();
        }

        public ElasticQuery<T> Where(Func<QueryContainerDescriptor<T>, QueryContainer> query)
        {
            _queries.Add(query.Invoke(_descriptor));
            return this;
        }

        internal int? TakeValue { get; private set; }

        public ElasticQuery<T> Take(int? take)
        {
            TakeValue = take;
            return this;
        }

        private int? SkipValue { get; set; }

        public ElasticQuery<T> Skip(int? skip)
        {
            SkipValue = skip;
            return this;
        }

        private System.Linq.Expressions.Expression<Func<T, object>> SortSelector { get; set; }
        private SortOrder SortOrder { get; set; }

        public ElasticQuery<T> Sort(System.Linq.Expressions.Expression<Func<T, object>> field, SortOrder sortOrder = SortOrder.Ascending)
        {
            SortSelector = field;
            SortOrder = sortOrder;
            return this;
        }

        private string SortField { get; set; }

        /// <summary>
        /// Accepts either "Name" or "Name asc|desc", with the direction matched case-insensitively.
        /// For example, "Created DESC" sets SortField to "created" with descending order. Input
        /// with more than one space, or any other direction word, throws. A blank value clears the
        /// string sort but keeps the previous SortOrder and any expression sort.
        /// </summary>
        public ElasticQuery<T> Sort(string sortField)
        {
            if (string.IsNullOrWhiteSpace(sortField))
                SortField = null;
            else
            {
                var errorMessage = $"Invalid sort parameter '{sortField}'.";
                var sortParameter = sortField.Split(' ');
                switch (sortParameter.Length)
                {
                    case 1:
                        SortField = sortField;
                        SortOrder = SortOrder.Ascending;
                        break;
                    case 2:
                        SortField = sortParameter[0];
                        switch (sortParameter[1].ToLower())
                        {
                            case "asc":
                                SortOrder = SortOrder.Ascending;
                                break;
                            case "desc":
                                SortOrder = SortOrder.Descending;
                                break;
                            default:
                                throw new FrameworkException(errorMessage);
                        }
                        break;
                    default:
                        throw new FrameworkException(errorMessage);
                }
                // GetProperty matches the name case-sensitively against T, so the check happens
                // before the name is lowercased for Elasticsearch.
                var propertyInfo = typeof(T).GetProperty(SortField);
                if (propertyInfo == null)
                    throw new FrameworkException($"{errorMessage} Type {typeof(T).FullName} does not contain property {SortField}.");
                SortField = SortField.ToLower();
            }
            return this;
        }

        /// <summary>
        /// Skip, Take and sort are applied only when they were given, so the descriptor's own
        /// settings stay in effect otherwise.
        /// </summary>
        internal SearchDescriptor<T> CompileQuery(SearchDescriptor<T> descriptor)
        {
            if (SkipValue.HasValue)
                descriptor.Skip(SkipValue);

            if (TakeValue.HasValue)
                descriptor.Take(TakeValue);

            if (SortSelector != null)
                descriptor.Sort(s => s.Field(SortSelector, SortOrder));
            else if (SortField != null)
                descriptor.Sort(s => s.Field(SortField, SortOrder));

            descriptor.Query(q => _queries.Join());

            return descriptor;
        }
    }
}
