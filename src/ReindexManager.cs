/*
 * Drives a resumable reindex of source entities. It keeps the run's state, and the last queued key
 * of each entity, in a crawler data context. It pages each root entity's rows in key order, using
 * keyset filters built as expression trees, and turns every page into reindex events on a queue.
 * FullReindexAsync clears indexes, queued reindex events and saved keys only when the stored state
 * is Idle or New, then calls ReindexAsync, which reads that state to choose between starting fresh
 * and continuing from saved keys. Root entities run as parallel worker tasks, each in its own DI
 * scope, up to a configured limit, and failures are reported together after all workers end.
 */
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using Briraria.Platform.Search.Indexer.Services.Components.Indexer;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Search.Indexer.Services.Components.MetadataTypeBuilder;
using Briraria.Platform.Search.Indexer.Services.Extensions;
using Briraria.Platform.Settings.Search.Indexer;
using Briraria.Platform.Storage.Blob;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Briraria.Platform.Search.Indexer.Services.Crawler;

public class ReindexManager : IReindexManager
{
    private readonly CrawlerCfg _crawlerSettings;
    private readonly IMetadataTypeBuilder _metadataTypeBuilder;
    private readonly ILogger<ReindexManager> _logger;
    private readonly IIndexerService _indexerService;
    /// <summary>
    /// Each run and each worker creates its own scope from this and resolves the crawler data
    /// context, queue and connector from that scope.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly ISourceMetadataService _sourceMetadataService;

    public ReindexManager(
        IIndexerService indexerService,
        ISourceMetadataService sourceMetadataService,
        IMetadataTypeBuilder metadataTypeBuilder,
        ILogger<ReindexManager> logger,
        IServiceScopeFactory serviceScopeFactory,
        IDataConnectorService dataConnectorService,
        ICrawlerDataContext crawlerDataContext,
        IEventQueueService eventQueueService,
        CrawlerCfg crawlerCfg)
    {
        _indexerService = indexerService ?? throw new ArgumentNullException(nameof(indexerService));
        _sourceMetadataService = sourceMetadataService ?? throw new ArgumentNullException(nameof(sourceMetadataService));
        _metadataTypeBuilder = metadataTypeBuilder ?? throw new ArgumentNullException(nameof(metadataTypeBuilder));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _serviceScopeFactory = serviceScopeFactory ?? throw new ArgumentNullException(nameof(serviceScopeFactory));
        _crawlerSettings = crawlerCfg ?? throw new ArgumentNullException(nameof(crawlerCfg));

        // These three are only null-checked here; the methods resolve their own instances from new
        // scopes instead.
        if (dataConnectorService == null ) throw new ArgumentNullException(nameof(dataConnectorService));
        if (crawlerDataContext == null) throw new ArgumentNullException(nameof(crawlerDataContext));
        if (eventQueueService == null) throw new ArgumentNullException(nameof(eventQueueService));
    }

    /// <summary>
    /// Set to InProgress when a fresh run starts, Canceling when a full reindex has cleared the
    /// indexes, and Idle after a run ends with no failed entity. It is written to the data context
    /// at those points but never loaded back from it.
    /// </summary>
    public IndexingState State { get; private set; }

    /// <summary>
    /// Queues reindex events for the root entities among the given ones, resuming each from its
    /// saved key where the stored state allows. It throws if any entity fails, and in that case it
    /// leaves the stored state and keys in place.
    /// </summary>
    public async Task ReindexAsync(SourceMetadata.Entity[] entities, CancellationToken cancellationToken)
    {
        using (var reindexScope = _serviceScopeFactory.CreateScope())
        {
            var globalCrawlerDataContext = reindexScope
                .ServiceProvider
                .GetRequiredService<ICrawlerDataContext>();

            // Reads the stored run state and a map from entity to the last key queued for it; a
            // null map is treated as empty.
            var (state, indexedEntities) = await globalCrawlerDataContext.GetStateAsync(cancellationToken);

            if (indexedEntities == null)
            {
                indexedEntities = new Dictionary<SourceMetadata.Entity, object>();
            }

            switch (state)
            {
                // A fresh run gives every requested entity a null key and saves that map, so an
                // interrupted run can later resume from it.
                case IndexingState.Idle:
                case IndexingState.New:
                    State = IndexingState.InProgress;
                    await globalCrawlerDataContext.SetStateAsync(State, cancellationToken);
                    indexedEntities = entities.ToDictionary(e => e, _ => (object)null);
                    await globalCrawlerDataContext.UpdateLastIndexedEntitiesAsync(indexedEntities, cancellationToken);
                    break;
                // Continues with the stored entities and adds requested ones whose TypeId is not
                // stored yet, with a null key. Example: stored {A: key, B: null} and requested [B,
                // C] give a run over A, B and C, with A resuming after its key.
                case IndexingState.Canceling:
                    foreach (var entity in entities
                        .Where(e => indexedEntities
                            .All(ie => ie.Key.TypeId != e.TypeId))
                        .ToArray())
                    {
                        indexedEntities.Add(entity, null);
                    }
                    entities = indexedEntities.Keys.ToArray();
                    break;
                // Keeps the stored keys but processes only the passed entities; a passed entity
                // with no stored key starts over.
                case IndexingState.InProgress:
                    break;
                // Any other state value stops the run before any worker starts.
                case var s:
                    throw new InvalidOperationException($"Значение {s} параметра {nameof(state)} недопустимо");
            }

            var rowsCount = _crawlerSettings.MaxItemsGetCount;

            var tasks = new List<Task>();

            var currentMetadataEntityIndex = 0;

            var activeThreads = 0;

            var maxThreadsCount = _crawlerSettings.ReindexThreadsCount;
      
            var exceptionEntities = new List<SourceMetadata.Entity>();
            // Launches workers until the limit is reached, then waits for one to finish before
            // launching more, until every entity has been taken.
            while (currentMetadataEntityIndex < entities.Length)
            {
                while (activeThreads < maxThreadsCount && currentMetadataEntityIndex < entities.Length)
                {
                var entity = entities[currentMetadataEntityIndex++];

                // A non-root entity still advances the index but starts no worker.
                if (entity.IsRoot)
                {
                    // The count is raised before the task starts, so the loop cannot start more
                    // workers than the limit before the new one runs. The worker lowers it again
                    // in finally, which runs even when cancellation comes first.
                    Interlocked.Increment(ref activeThreads);
                    var task = Task.Run(async () =>
                    {
                        try
                        {
                            using (var serviceScope = _serviceScopeFactory.CreateScope())
                            {
                                var sp = serviceScope.ServiceProvider;

                                var crawlerDataContext = sp.GetRequiredService<ICrawlerDataContext>();
                                var eventQueueService = sp.GetRequiredService<IEventQueueService>();
                                var connectorService = sp.GetRequiredService<IDataConnectorService>();

                                var metadata = await _sourceMetadataService.GetMetadataAsync(cancellationToken);
                                cancellationToken.ThrowIfCancellationRequested();       

                                var entityType = connectorService.GetContextType(entity.NameInSource);

                                var type = _metadataTypeBuilder.GetDynamicType(
                                    metadata,
                                    entity,
                                    entityType,
                                    null,
                                    true);

                                var indexName = entity.GetIndexName();

                                // Workers only read this dictionary; their progress is written
                                // through their own data context. SingleOrDefault throws if two
                                // stored entities share a TypeId.
                                var lastId =
                                    indexedEntities.SingleOrDefault(e => e.Key.TypeId == entity.TypeId).Value;
                
                                // A null key means the entity starts over, so its old index is
                                // deleted first.
                                if (lastId == null)
                                {
                                    await _indexerService.DeleteIndexAsync(indexName, type, cancellationToken);
                                }

                                // With no index present, a saved key is ignored and paging
                                // restarts from the first row.
                                if (!await _indexerService.HasIndexAsync(indexName, cancellationToken))
                                {
                                    lastId = null;
                                }
                                var typeParameter = type.GetExpressionParameter();
                            
                                var parameter = entityType.GetExpressionParameter();
                            
                                var selector = metadata.GetDynamicTypeSelectExpression(
                                    entity, type, entityType, parameter);

                                // Casts the connector's query to the dynamic type, so the ordering
                                // lambdas built below on that type can be applied to it.
                                var ofTypeMethod = typeof(Queryable).GetMethod("OfType")?.MakeGenericMethod(typeParameter.Type);
                                if (ofTypeMethod == null)
                                {
                                    throw new NotSupportedException();
                                }
                                
                                object[] ids;

                                // One pass per page of at most rowsCount keys; the loop ends on
                                // the first empty page.
                                do
                                {
                                    // The fields sorted by name set both the sort order of the
                                    // query and the order of the key comparison below. Keyset
                                    // paging needs the two to match.
                                    var fields = type
                                        .GetFields()
                                        .OrderBy(f => f.Name)
                                        .ToArray();

                                    if (fields.Length == 0)
                                    {
                                        throw new NotSupportedException();
                                    }

                                    Expression queryExpression = null;

                                    // On the first page of an entity, queryExpression stays null
                                    // and no filter is passed.
                                    if (lastId != null)
                                    {
                                        // A key read back from storage can arrive as a JObject; it
                                        // is converted to the dynamic type so that field.GetValue
                                        // works on it. Keys from later pages are already instances
                                        // of that type.
                                        if (lastId is JObject jLastId)
                                        {
                                            lastId = jLastId.ToObject(type);
                                        }

                                        // A constant true seed, so the first field's term has an
                                        // equality prefix to join with AndAlso.
                                        var equalityBeginning = Expression.IsTrue(Expression.Constant(true));
                                        Expression equalityExpression = null;
                                        foreach (var field in fields)
                                        {
                                            var fieldValue = field.GetValue(lastId);
                                            var propertyField = Expression.PropertyOrField(parameter, field.Name);
                                            var lastIdConstant = ExpressionHelper.GetConvertedConstant(fieldValue, field.FieldType);
                                            // Rows after the key in the sort order: equal on every
                                            // earlier field and greater on this one. A string field
                                            // needs string.Compare in place of >.
                                            Expression greaterExpression;
                                            if (field.FieldType == typeof(string))
                                            {
                                                greaterExpression = Expression.GreaterThan(
                                                    Expression.Call(typeof(string), "Compare", Type.EmptyTypes,
                                                        propertyField, lastIdConstant),
                                                    Expression.Constant(0));
                                            }
                                            else
                                            {
                                                greaterExpression = Expression.GreaterThan(
                                                        propertyField,
                                                        lastIdConstant);
                                            }
                                            // Example with fields A and B and last key (3, 7):
                                            // after A the filter is A > 3; after B it becomes A >
                                            // 3 OR (A == 3 AND B > 7). Row (3, 8) passes, while
                                            // (3, 7) and (2, 9) do not.
                                            queryExpression = Expression.OrElse(queryExpression ?? Expression.Constant(false),
                                                Expression.AndAlso(equalityExpression ?? equalityBeginning, greaterExpression));

                                            equalityExpression = Expression.AndAlso(equalityExpression ?? equalityBeginning,
                                                Expression.Equal(propertyField, lastIdConstant));
                                        }

                                        // Also excludes the row equal to the last key on every
                                        // field.
                                        queryExpression = Expression.AndAlso(queryExpression, Expression.Not(equalityExpression));
                                    }

                                    var objects = connectorService
                                        .GetObjectsQuery(entity.NameInSource, queryExpression, selector, parameter, type);
                                    if (objects == null)
                                    {
                                        throw new NullReferenceException();
                                    }

                                    // OfType is invoked by reflection because the element type is
                                    // only known at run time.
                                    objects = (IQueryable<object>)ofTypeMethod.Invoke(null, new object[] { objects });

                                    // Sorts by every key field in the same name order as the
                                    // filter: OrderBy for the first field, ThenBy for each later
                                    // one.
                                    for (var i = 0; i < fields.Length; i++)
                                    {
                                        var methodName = i == 0 ? "OrderBy" : "ThenBy";

                                        var property = Expression.PropertyOrField(typeParameter, fields[i].Name);
                                        var lambda = Expression.Lambda(property, typeParameter);

                                        // The overload with two parameters is the one without a
                                        // comparer.
                                        objects = (IQueryable<object>)typeof(Queryable)
                                            .GetMethods()
                                            .Single(m => m.Name == methodName && m.GetParameters().Length == 2)
                                            .MakeGenericMethod(typeParameter.Type, property.Type)
                                            .Invoke(null, new object[] { objects, lambda });
                                    }

                                    cancellationToken.ThrowIfCancellationRequested();
                                    // Take needs an int, so the configured page size goes through
                                    // Convert.ToInt32.
                                    ids = await objects
                                        .Take(Convert.ToInt32(rowsCount))
                                        .ToArrayAsync(cancellationToken);

                                    try
                                    {
                                        // Each event carries the whole key object as its Id, along
                                        // with the entity's TypeId and source name.
                                        await eventQueueService.AddBulkToQueueAsync(ids
                                            .Select(id => new ReindexEvent
                                            {
                                                Id = id,
                                                TypeId = entity.TypeId,
                                                ContextFieldName = entity.NameInSource
                                            })
                                            .ToArray(),
                                            cancellationToken);
                                    }
                                    catch (Exception exBulkAdd)
                                    {
                                       _logger.LogError(exBulkAdd, $"ADD TO QUEUE EXCEPTION. ENTITY_TYPE: {entityType}. ID: {JsonConvert.SerializeObject(lastId ?? "")}");
                                       throw;
                                    }
                                    // The saved key moves forward only once the page is queued; a
                                    // failed page fails the entity, and a resumed run queues it again.
                                    lastId = ids.LastOrDefault();

                                    // An empty page leaves the last saved key as it was and ends
                                    // the loop.
                                    if (ids.Any())
                                    {
                                        await crawlerDataContext
                                            .SetLastIndexedEntityAsync(entity, lastId, cancellationToken);
                                    }
                                } while (ids.Any());
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception, including OperationCanceledException from the token,
                            // is logged and the entity is recorded as failed. Other workers keep
                            // running.
                            _logger.LogError(ex, "При попытке переиндексации Entity " + entity.Name + " произошла ошибка: " + ex.Message);
                            // The lock is needed because workers add to this shared list
                            // concurrently.
                            lock (exceptionEntities)
                            {
                                exceptionEntities.Add(entity);
                            }
                        }
                        finally
                        {
                            Interlocked.Decrement(ref activeThreads);
                        }
                    });
                    
                    tasks.Add(task);
                }
                }

                // Logs the progress counts when no worker is tracked while entities remain.
                if (!tasks.Any() && currentMetadataEntityIndex < entities.Length)
                {
                    _logger.LogWarning($"Переиндексация завершена не полностью корректно (список потоков пуст). Всего индексов было в процессе: {entities.Length}, индексов обработано: {currentMetadataEntityIndex}, количество потоков, должных быть активными: {activeThreads}.");
                }

                // Drops finished workers so that WaitAny only waits on running ones.
                tasks.RemoveAll(t => t.IsCanceled || t.IsCompleted || t.IsFaulted);
                if (tasks.Any())
                {
                    // Blocks the calling thread until some worker ends, which frees a slot; a
                    // canceled token makes it throw OperationCanceledException.
                    Task.WaitAny(tasks.ToArray(), cancellationToken);
                }
            }
            
            // Waits for the workers still tracked after the last entity has been taken.
            Task.WaitAll(tasks.ToArray(), cancellationToken);
            
            // A run with failures throws before the state is reset, so the stored state and keys
            // stay for a later resume.
            if (exceptionEntities.Any())
            {
                throw new Exception("При переиндексации следующих Enitity произошли ошибки: " + string.Join(", ", exceptionEntities.Select(e => e.Name)) + ". Посмотрите логи для более подробной информации");
            }
            // A finished run leaves nothing to resume: the next full reindex starts afresh.
            State = IndexingState.Idle;
            await globalCrawlerDataContext.SetStateAsync(State, cancellationToken);
            _logger.LogInformation("Reindex ok");
        }
    }

    /// <summary>
    /// Reindexes every root entity of the current metadata. It resets stored progress first only
    /// when no run is pending, and otherwise continues the pending run.
    /// </summary>
    public async Task FullReindexAsync(CancellationToken cancellationToken)
    {
        using var scope = _serviceScopeFactory.CreateScope();

        var serviceProvider = scope.ServiceProvider;

        var crawlerDataContext = serviceProvider.GetRequiredService<ICrawlerDataContext>();
        var dataConnector = serviceProvider.GetRequiredService<IDataConnectorService>();
        var eventQueueService = serviceProvider.GetRequiredService<IEventQueueService>();

        // Dead-letter events are purged on every call, whatever the stored state.
        await eventQueueService.PurgeAsync<DeadLetterEvent>(cancellationToken);

        var metadata = await _sourceMetadataService.GetMetadataAsync(cancellationToken);
        var entities = metadata
            .Entities
            .Where(e => e.IsRoot)
            .ToArray();

        var (state, _) = await crawlerDataContext.GetStateAsync(cancellationToken);

        // In Canceling or InProgress the reset is skipped, so ReindexAsync continues from the
        // saved keys of the pending run.
        if (state is IndexingState.Idle or IndexingState.New)
        {
            // Canceling is stored before any index is deleted, so a run interrupted during the
            // reset is picked up by ReindexAsync's Canceling branch rather than reset again.
            State = IndexingState.Canceling;
            await crawlerDataContext.SetStateAsync(State, cancellationToken);

            foreach (var entity in entities)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var entityType = dataConnector.GetContextType(entity.NameInSource);

                var type = _metadataTypeBuilder.GetDynamicType(
                    metadata,
                    entity,
                    entityType,
                    null,
                    false);

                var indexName = entity.GetIndexName();

                await _indexerService.DeleteIndexAsync(indexName, type, cancellationToken);
            }

            // Clears reindex events that are still queued, so the new run does not mix with events
            // from an earlier one.
            await eventQueueService.PurgeAsync<ReindexEvent>(cancellationToken);

            // Every root entity starts with a null key, so each worker pages from the first row.
            var indexedEntities = entities.ToDictionary(e => e, _ => (object)null);

            cancellationToken.ThrowIfCancellationRequested();

            await crawlerDataContext.UpdateLastIndexedEntitiesAsync(indexedEntities, cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // ReindexAsync sees the stored state, which is Canceling after a reset here, and keeps
            // it until the run ends.
            await ReindexAsync(entities, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "При переиндексации произошла ошибка.");
            throw;
        }
    }
}
