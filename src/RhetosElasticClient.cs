/*
 * Connects the domain model's data sources to Elasticsearch: it builds one cached client from
 * configured server URLs, creates or remaps indexes, bulk-indexes entities loaded by ID from
 * generic repositories, and runs typed searches. Every public operation maps its concept name or
 * type to a real index name through the environment provider. The three indexing entry points
 * (explicit IDs, a JSON filter, or a claimed batch of queue rows) each call CreateOrUpdateIndex
 * first and then IndexInternal, whose per-page callback updates the queue table afterwards.
 * CompareElasticValues loads the database copy and, through a reflection-invoked generic search,
 * the indexed copy, and passes both to IndexDiff.
 */
using Elasticsearch.Net;
using Nest;
using Newtonsoft.Json;
using Rhetos.Dom;
using Rhetos.Dom.DefaultConcepts;
using Rhetos.Logging;
using Rhetos.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using IcuCollationPropertyVisitor = Rhetos.ElasticSearch.Dsl.IcuCollation.PropertyVisitor;

namespace Rhetos.ElasticSearch
{
	/// <summary>
	/// Wrapper around ElasticSearch client library which encapsulate connection and deserialization.
	/// </summary>
	public class RhetosElasticClient
	{
		private readonly ElasticSearchOptions _elasticSearchOptions;
		private readonly GenericRepositories _genericRepositories;
		private readonly ISqlExecuter _sqlExecuter;
		private readonly IIndexInfoProvider _indexInfoProvider;
		private readonly IDomainObjectModel _domainObjectModel;
		/// <summary>
		/// Custom analyzers only take effect when an index is first created; existing indexes are
		/// just remapped.
		/// </summary>
		private readonly IEnumerable<ICustomElasticAnalyzer> _customElasticAnalyzers;
		/// <summary>
		/// Maps a concept name or entity type to the index name actually used on the cluster.
		/// </summary>
		private readonly EnvironmentProvider _environmentProvider;
		private readonly ILogger _logger;

		public RhetosElasticClient(
			ElasticSearchOptions elasticSearchOptions,
			ILogProvider logProvider,
			GenericRepositories genericRepositories,
			ISqlExecuter sqlExecuter,
			IIndexInfoProvider indexInfoProvider,
			IDomainObjectModel domainObjectModel,
			IEnumerable<ICustomElasticAnalyzer> customElasticAnalyzers,
			EnvironmentProvider environmentProvider)
		{
			_elasticSearchOptions = elasticSearchOptions;
			_genericRepositories = genericRepositories;
			_sqlExecuter = sqlExecuter;
			_indexInfoProvider = indexInfoProvider;
			_domainObjectModel = domainObjectModel;
			_customElasticAnalyzers = customElasticAnalyzers;
			_environmentProvider = environmentProvider;
			_logger = logProvider.GetLogger("ElasticSearch");

			// The added handler accepts a server certificate only when the SSL policy check
			// reported no errors; it is attached to the static, process-wide ServicePointManager
			// callback on every construction.
			ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
		}

		/// <summary>
		/// Null until the ElasticClient getter first succeeds; afterwards every call reuses this
		/// instance.
		/// </summary>
		ElasticClient _elasticClient;

		public ElasticClient ElasticClient
		{
			get
			{
				if (_elasticClient != null)
					return _elasticClient;

				// At least one server URL is required; a null or empty list fails here before any
				// connection is attempted.
				if (_elasticSearchOptions.ServerUrls == null || _elasticSearchOptions.ServerUrls.Length == 0)
					throw new FrameworkException("Parameter Rhetos:ElasticSearch:ServerUrls is not provided in app settings.");

				// Each configured string is parsed as a Uri, so a malformed entry throws here; the
				// node set stays fixed for the client's lifetime.
				var pool = new StaticConnectionPool(_elasticSearchOptions.ServerUrls.Select(x => new Uri(x)));
				var settings = new ConnectionSettings(pool);

				// Credentials are attached only when both user name and password are non-blank; if
				// either is missing, requests go unauthenticated.
				if (!string.IsNullOrWhiteSpace(_elasticSearchOptions.UserName) && !string.IsNullOrWhiteSpace(_elasticSearchOptions.Password))
					settings = settings.BasicAuthentication(_elasticSearchOptions.UserName, _elasticSearchOptions.Password);

				_elasticClient = new ElasticClient(settings);

				return _elasticClient;
			}
		}

		/// <summary>
		/// Deletes ElasticSearch index.
		/// </summary>
		/// <param name="elasticIndexName">Concept Name that represent name of SQL view that can accepts filter ID (just like it is FilterBy*)</param>
		public void DeleteIndex(string elasticIndexName)
		{
			string indexName = _environmentProvider.GetIndexName(elasticIndexName);

			LoggerHelper.Trace(_logger, "DeleteIndex of " + indexName + " started.");

			// A missing index counts as already deleted, so the method returns without error.
			if (!ElasticClient.Indices.Exists(indexName).Exists)
			{
				LoggerHelper.Trace(_logger, "DeleteIndex of " + indexName + " terminated. There is no such index.");
				return;
			}

			var indexResponse = ElasticClient.Indices.Delete(indexName);
			indexResponse.ThrowIfResponseError();

			LoggerHelper.Trace(_logger, "DeleteIndex of " + indexName + " completed.");
		}

		/// <summary>
		/// Indexes entities from DB by given collection of IDs
		/// </summary>
		/// <param name="elasticIndexName">Concept Name that represent name of SQL view that can accepts filter ID</param>
		/// <param name="ids">Collection of IDs to index</param>
		public void IndexItems(string elasticIndexName, IEnumerable<Guid> ids)
		{
			IIndexInfo indexInfo = _indexInfoProvider.GetIndexInfo(elasticIndexName);
			// The index must exist with a current mapping before documents are sent to it.
			CreateOrUpdateIndex(indexInfo);

			IndexInternal(indexInfo, ids, next =>
			{
				string indexName = _environmentProvider.GetIndexName(elasticIndexName);
				// The callback runs for each completed bulk page, so only that page's successful
				// items are removed; with a page of 3 and one error, 2 queue rows are deleted and
				// the failed one stays queued.
				List<Guid> indexedIds = next.Items.Where(x => x.Error == null).Select(x => new Guid(x.Id)).ToList();
				if (indexedIds.Any())
				{
					LoggerHelper.Trace(_logger, "IndexItems for " + indexName + ". Removing indexed items from queue.");
					// Each GUID is quoted and comma-joined into the SQL IN list, giving for
					// example 'id1', 'id2'.
					string indexedIdsString = string.Join(", ", indexedIds.Select(x => $"'{x}'"));
					string deleteSql = $@"
					DELETE FROM {indexInfo.Queue}
					WHERE ItemID IN ({indexedIdsString})";
					_sqlExecuter.ExecuteSql(new[] { deleteSql });
				}
			});
		}

		/// <summary>
		/// Indexes entities from DB by given filter object
		/// </summary>
		/// <param name="elasticIndexName">Concept Name that represent name of SQL view that can accepts filter ID</param>
		/// <param name="filterObjectJson">JSON serialized polimorphic filter object. It requires property ClassName with type name information.</param>
		public void IndexItems(string elasticIndexName, string filterObjectJson)
		{
			try
			{
				IIndexInfo indexInfo = _indexInfoProvider.GetIndexInfo(elasticIndexName);
				CreateOrUpdateIndex(indexInfo);

				// The JSON carries its own type name, so any filter type the data source accepts
				// can be used.
				object filterObject = filterObjectJson.DeserializeFilter();
				GenericRepository<IEntity> repo = _genericRepositories.GetGenericRepository(indexInfo.DataSource);

				// This stays a deferred query; it is only executed when IndexInternal checks for
				// and loads the items.
				IQueryable<Guid> ids = repo.Query(filterObject).Select(x => x.ID);

				IndexInternal(indexInfo, ids, next =>
				{
					string indexName = _environmentProvider.GetIndexName(elasticIndexName);
					List<Guid> indexedIds = next.Items.Where(x => x.Error == null).Select(x => new Guid(x.Id)).ToList();
					if (indexedIds.Any())
					{
						LoggerHelper.Trace(_logger, "IndexItems for " + indexName + ". Removing indexed items from queue.");
						string indexedIdsString = string.Join(", ", indexedIds.Select(x => $"'{x}'"));
						string deleteSql = $@"
					DELETE FROM {indexInfo.Queue}
					WHERE ItemID IN ({indexedIdsString})";
						_sqlExecuter.ExecuteSql(new[] { deleteSql });
					}
				});
			}
			catch (Exception)
			{

				// The index name and raw filter are logged for diagnosis, and the bare throw keeps
				// the original exception and stack trace.
				LoggerHelper.Error(_logger, "IndexItems failed. ElasticIndexName: "+ elasticIndexName + ", Filter: "+ filterObjectJson);
				throw;
			}
			
		}


		/// <summary>
		/// Indexes entities from queue, using IElasticQueueItem.
		/// </summary>
		/// <param name="elasticIndexName">Concept Name that represent name of SQL view that can accepts filter ID</param>
		/// <param name="batchSize">Number of entities that will load from queue. If null setting value IndexRhetosBatchSize from appsettings will be used.</param>
		public void IndexQueuedItems(string elasticIndexName, int? batchSize = null)
		{
			string indexName = _environmentProvider.GetIndexName(elasticIndexName);

			var indexInfo = _indexInfoProvider.GetIndexInfo(elasticIndexName);

			LoggerHelper.Trace(_logger, "IndexQueuedItems for index " + indexName + " started.");

			CreateOrUpdateIndex(indexInfo);

			// A null argument falls back to the configured IndexRhetosBatchSize.
			batchSize = batchSize ?? _elasticSearchOptions.IndexRhetosBatchSize;

			// A fresh session ID marks which queue rows this call owns, both for loading and for
			// the final delete.
			var sessionId = Guid.NewGuid();

			// Claims up to batchSize unclaimed rows of the queue source for this session, by the
			// order override, else by the queue order and then oldest Timestamp first with ID as
			// tie-break, so a second run with another session id picks a different set. A row
			// stays claimed until the final delete or until it is reset after a failed index.
			string orderBy = indexInfo.OrderOverride ?? (indexInfo.Order != null ? indexInfo.Order + ", " : "") + "Timestamp, ID";
			// With Order "Priority DESC" and no override, orderBy becomes "Priority DESC,
			// Timestamp, ID". Rows are selected from QueueSource when it is set, but the Handle is
			// always written to Queue.
			string updateSql = $@"
				DECLARE @sessionid uniqueidentifier = '{sessionId}';
				UPDATE {indexInfo.Queue}
				SET
					Handle = @sessionid
				WHERE 
					ID IN (SELECT TOP {batchSize} ID FROM {indexInfo.QueueSource ?? indexInfo.Queue} WHERE Handle IS NULL ORDER BY {orderBy})";

			_sqlExecuter.ExecuteSql(new[] { updateSql });


			GenericRepository<IElasticQueueItem> queueRepository = _genericRepositories.GetGenericRepository<IElasticQueueItem>(indexInfo.Queue);
			// Only rows claimed by this session are indexed, even if other rows were added
			// meanwhile.
			IQueryable<Guid> ids = queueRepository.Query(x => x.Handle == sessionId).Select(x => x.ItemID.Value);

			IndexInternal(indexInfo, ids, next =>
			{
				// Failed items get their Handle cleared so the final DELETE skips them and a later
				// run can claim them again.
				var errorIds = next.Items.Where(x => x.Error != null).Select(x => new Guid(x.Id)).ToList();
				if (errorIds.Any())
				{
					LoggerHelper.Trace(_logger, $"IndexQueuedItems for {indexName}. Indexing of {errorIds.Count} items failed.");

					List<IElasticQueueItem> fails = queueRepository.Query(x => errorIds.Contains(x.ItemID.Value)).ToList();
					foreach (var fail in fails)
						fail.Handle = null;
					queueRepository.Update(fails);
				}
				
				// For a page of 100 items with 2 errors, this logs 98 completed items.
				LoggerHelper.Trace(_logger, $"IndexQueuedItems for {indexName}. Indexing of {next.Items.Count - errorIds.Count} items completed.");
			});

			// Runs after the bulk wait, removing every row still carrying this session's handle,
			// which is the claimed rows minus those reset after failures.
			updateSql = $@"
				DECLARE @sessionid uniqueidentifier = '{sessionId}'
				DELETE FROM {indexInfo.Queue}
				WHERE Handle = @sessionid";

			_sqlExecuter.ExecuteSql(new[] { updateSql });

			LoggerHelper.Trace(_logger, "IndexQueuedItems for index " + indexName + " completed.");
		}

		/// <summary>
		/// Exists so the runtime entity type can be supplied through reflection; it re-applies the
		/// automapped mapping with the ICU collation visitor and fails loudly on an error response.
		/// </summary>
		private void AutoMap<T>(string indexName) where T : class
		{
			var response = ElasticClient.Map<T>(m => m.Index(indexName).AutoMap(new IcuCollationPropertyVisitor(), 0));
			response.ThrowIfResponseError();
		}

		public void CreateOrUpdateIndex(IIndexInfo indexInfo)
		{
			string indexName = _environmentProvider.GetIndexName(indexInfo.DataSource);

			var sourceType = _domainObjectModel.GetType(indexInfo.DataSource);

			if (!ElasticClient.Indices.Exists(indexName).Exists)
			{
				LoggerHelper.Trace(_logger, "Creating index " + indexName + ".");

				int numberOfShards = _elasticSearchOptions.NumberOfShards;
				// A configured value of 0 means one shard per node reported by the cluster.
				if (numberOfShards == 0)
					numberOfShards = ElasticClient.Nodes.Info().Nodes.Count;

				// Tokenizers come only from analyzers whose Tokenizer is set, while every custom
				// analyzer is registered under its Name; both are folded into one descriptor.
				Func<AnalysisDescriptor, IAnalysis> analysisDescriptor = a => a
						.Tokenizers(descriptor => _customElasticAnalyzers
							.Where(x => x.Tokenizer != null)
							.Aggregate(descriptor, (current, analyzer) => analyzer.Tokenizer(current)))
						.Analyzers(descriptor => _customElasticAnalyzers
							.Aggregate(descriptor, (current, analyzer) => current.Custom(analyzer.Name, analyzer.Analyzer)));

				CreateIndexResponse response = ElasticClient.Indices.Create(indexName, c => c
					.Settings(s => s
							.NumberOfShards(numberOfShards)
							.NumberOfReplicas(_elasticSearchOptions.NumberOfReplicas)
							.Analysis(analysisDescriptor))
					.Map(m => m.AutoMap(sourceType, new IcuCollationPropertyVisitor(), 0)));

				response.ThrowIfResponseError();
				
				LoggerHelper.Info(_logger, "Index " + indexName + " created.");
			}
			else
			{
				// We cannot update analyzers and tokenizers because they are set during index creation. (https://www.elastic.co/guide/en/elasticsearch/reference/current/analyzer.html) 
				MethodInfo genericMethod = GetType().GetMethod(nameof(AutoMap), BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(sourceType);
				// Closes AutoMap over the entity type known only at run time and invokes it for
				// this index.
				genericMethod.InvokeEx(this, new object[] { indexName });
				LoggerHelper.Info(_logger, "Index " + indexName + " updated.");
			}
		}

		/// <summary>
		/// Common bulk path: returns early when there are no IDs, otherwise loads the entities by
		/// ID and streams them to the index, calling completeAction for each bulk response.
		/// </summary>
		private void IndexInternal(IIndexInfo indexInfo, IEnumerable<Guid> ids , Action<BulkAllResponse> completeAction = null)
		{
			string indexName = _environmentProvider.GetIndexName(indexInfo.DataSource);

			// Checked before loading so an empty queue or filter makes no repository or cluster
			// call.
			if (!AnySmart(ids))
			{
				LoggerHelper.Trace(_logger, "Indexing of " + indexName + " terminated. There are no items to index.");
				return;
			}

			LoggerHelper.Trace(_logger, "Indexing of index " + indexName + " starting.");

			GenericRepository<IEntity> repository = _genericRepositories.GetGenericRepository(indexInfo.DataSource);

			// The IDs become the value of an "ID IN" filter; a deferred query is passed as it is
			// to the repository.
			IEnumerable<IEntity> items = repository.Load(new FilterCriteria() { Property = "ID", Operation = "IN", Value = ids });

			// A no-op default means Wait always gets a callback, even when the caller passes none.
			completeAction = completeAction ?? (response => { });

			// Sends pages of IndexElasticBatchSize documents, retries a failing page up to 3 times
			// 30 seconds apart, refreshes the index at the end so the documents are searchable,
			// and blocks for at most IndexSaveWaitSeconds.
			ElasticClient.BulkAll(items, b => b.Index(indexName)
				.BackOffTime("30s")
				.BackOffRetries(3)
				.RefreshOnCompleted()
				.Size(_elasticSearchOptions.IndexElasticBatchSize)
				.DroppedDocumentCallback((item, p) =>
				{
					// Documents dropped after the retries are only logged here; the per-page
					// callback still sees their item errors.
					LoggerHelper.Info(_logger, $"Unable to index: {item} {p}");
				})
			).Wait(TimeSpan.FromSeconds(_elasticSearchOptions.IndexSaveWaitSeconds), completeAction);

			LoggerHelper.Trace(_logger, "Indexing of index " + indexName + " completed.");
		}

		/// <summary>
		/// For a queryable, the cast selects Queryable.Any so the provider runs an existence check
		/// instead of enumerating the whole query as Enumerable.Any would.
		/// </summary>
		private static bool AnySmart(IEnumerable<Guid> ids)
		{
			if (ids is IQueryable<Guid> q)
				return q.Any();
			else
				return ids.Any();
		}

		/// <summary>
		/// Sends a query to ElasticSearch by given query object.
		/// </summary>
		public SearchResult<T> Search<T>(ElasticQuery<T> query) where T : class
		{
			// Building the logged JSON already runs PrepareQuery, so the size check applies before
			// anything is sent.
			string jsonSearchRequest = ToQueryJsonString(query);

			LoggerHelper.Trace(_logger, "Search with query: " + jsonSearchRequest);

			var searchDescriptor = PrepareQuery(query);

			ISearchResponse<T> searchResponse = ElasticClient.Search<T>(searchDescriptor);

			// A transport-level exception is rethrown as FrameworkException carrying only its
			// message.
			if (searchResponse.OriginalException != null)
				throw new FrameworkException(searchResponse.OriginalException.Message);

			// Hit IDs are parsed as GUIDs, and the total hit count is narrowed to int.
			return new SearchResult<T>(
				searchResponse.Documents,
				searchResponse.Hits.Select(x => new Guid(x.Id)).ToList(),
				Convert.ToInt32(searchResponse.Total));
		}

		private SearchDescriptor<T> PrepareQuery<T>(ElasticQuery<T> query) where T : class
		{
			// Requests larger than MaxQuerySize are rejected as a user error before a descriptor
			// is built.
			if (query.TakeValue > _elasticSearchOptions.MaxQuerySize)
				throw new UserException($"Maximum requested number of results is too large. Maximum allowed value is {_elasticSearchOptions.MaxQuerySize}");

			// The index is chosen from T, the descriptor starts at DefaultQuerySize, and total
			// hits are tracked so Total holds the full count, not just the returned page.
			var searchDescriptor = new SearchDescriptor<T>()
				.Index(_environmentProvider.GetIndexName<T>())
				.Size(_elasticSearchOptions.DefaultQuerySize)
				.TrackTotalHits();

			return query.CompileQuery(searchDescriptor);
		}

		/// <summary>
		/// Gets a readable JSON-serialized query descriptor
		/// </summary>
		public string ToQueryJsonString<T>(ElasticQuery<T> query, SerializationFormatting formatting = SerializationFormatting.Indented) where T : class
		{
			var searchDescriptor = PrepareQuery(query);
			// Uses the client's own serializer so the JSON matches what Search sends.
			return ElasticClient.RequestResponseSerializer.SerializeToString(searchDescriptor, formatting);
		}

		public List<IComparedValue> CompareElasticValues(string elasticIndexName, Guid itemId)
		{
			var indexInfo = _indexInfoProvider.GetIndexInfo(elasticIndexName);
			Type sourceType = _domainObjectModel.GetType(indexInfo.DataSource);
			// Comparison records are instances of the domain type ElasticSearch.ComparedValue,
			// created through the factory passed to IndexDiff.
			Type comparedValueType = _domainObjectModel.GetType("ElasticSearch.ComparedValue");

			var genericRepository = _genericRepositories.GetGenericRepository(indexInfo.DataSource);
			// currentItem is null when the ID is not present in the data source.
			var currentItem = genericRepository.Load(new FilterCriteria() { Property = "ID", Operation = "IN", Value = new Guid[] { itemId } }).FirstOrDefault();

			// GetElasticItem needs the entity type as a generic argument, which is only known at
			// run time here.
			MethodInfo genericMethod = GetType().GetMethod(nameof(GetElasticItem), BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(sourceType);
			object indexedItem = genericMethod.InvokeEx(this, new object[] { itemId });

			return IndexDiff.GetDifferences(currentItem, indexedItem, () => (IComparedValue)Activator.CreateInstance(comparedValueType));
		}

		private object GetElasticItem<T>(Guid itemId) where T : class, IEntity
		{
			var query = new ElasticQuery<T>();
			// Restricts the search to documents whose ID equals the single requested ID.
			query.Where(q => q.WhereAny(x => x.ID, new[] { itemId }));
			SearchResult<T> result = Search(query);
			// Returns null when the item has not been indexed.
			return result.Data.FirstOrDefault();
		}
	}

	/// <summary>
	/// Result of ElasticSearch query.
	/// </summary>
	public class SearchResult<T> where T : class
	{
		/// <summary>
		/// Ids of entities returned in query.
		/// </summary>
		public IEnumerable<Guid> Ids { get; }

		/// <summary>
		/// Entities that are returned in query.
		/// </summary>
		public IEnumerable<T> Data { get; }
		/// <summary>
		/// Count of total possible entities.
		/// </summary>
		public int Total { get; }

		/// <summary>
		/// Internal, so results are created only inside this assembly, as Search does.
		/// </summary>
		internal SearchResult(IEnumerable<T> data, IEnumerable<Guid> ids, int total)
		{
			Ids = ids;
			Data = data;
			Total = total;
		}
	}
}
