/*
 * Drains the indexing event queues and mirrors the matching source records into the search index.
 * IndexAsync starts a set of workers, each with its own DI scope, mutation context and metadata,
 * which repeatedly pull update, dead-letter and reindex events under one shared item budget per
 * round and pass each batch to ProcessEventBatch. ProcessEventBatch groups events by entity, loads
 * the records (reading file content through a blob provider when the entity has blob properties),
 * deletes ids with no loaded record from the index, then enriches and adds the rest in
 * size-limited chunks. Per-record failures become dead-letter events through
 * AddOrUpdateDeadLetterEvent; these are queued before the whole batch is acknowledged.
 */
#pragma warning disable CA1031 // Do not catch general exception types
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Elasticsearch.Net;
using Briraria.Platform.GraphQL.Services.Services;
using Briraria.Platform.Search.Indexer.Services.Common;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using Briraria.Platform.Search.Indexer.Services.Components.Indexer;
using Briraria.Platform.Search.Indexer.Services.Components.MetadataTypeBuilder;
using Briraria.Platform.Search.Indexer.Services.Extensions;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Middleware;
using Briraria.Platform.Settings.Search.Indexer;
using LinqKit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Search.Indexer.Services.Crawler
{
    public class CrawlerService : ICrawlerService
    {
        /// <summary>
        /// 500 × 1024 × 1024 bytes; passed to CrawlerHelper.SplitObjects as the size bound for the
        /// objects sent in one AddToIndexAsync call.
        /// </summary>
        private const uint MaxQueryLength = 524288000; // если максимальный размер запроса превышает 500 мб, то разбиваем

        /// <summary>
        /// 10 × 1024 × 1024 bytes; used only when the configured MaxFileSizeInBytes is 0.
        /// </summary>
        private const uint MaxFileSizeInBytes = 10485760; // 10 Мб

        /// <summary>
        /// Supplies IndexThreadsCount, MaxItemsGetCount and MaxFileSizeInBytes.
        /// </summary>
        private readonly CrawlerCfg _crawlerSettings;
        private readonly IMetadataTypeBuilder _metadataTypeBuilder;
        private readonly ILogger<CrawlerService> _logger;
        private readonly TimeLogger<CrawlerService> _timeLogger;
        private readonly IIndexerService _indexerService;
        private readonly IServiceScopeFactory _serviceScopeFactory;
        /// <summary>
        /// Resolves the blob providers; unlike the services each worker takes from its own scope,
        /// this provider is shared by all workers.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Passed to the mutation context of every worker and to every blob request, so it should
        /// be set before IndexAsync runs.
        /// </summary>
        public string? UserId { get; set; }

        /// <summary>
        /// crawlerDataContext is only null-checked and not kept; timeLogger and serviceProvider are
        /// stored without a null check.
        /// </summary>
        public CrawlerService(
            IIndexerService indexerService,
            IMetadataTypeBuilder metadataTypeBuilder,
            ILogger<CrawlerService> logger,
            IServiceScopeFactory serviceScopeFactory,
            ICrawlerDataContext crawlerDataContext,
            CrawlerCfg crawlerCfg,
            TimeLogger<CrawlerService> timeLogger,
            IServiceProvider serviceProvider)
        {
            _indexerService = indexerService ?? throw new ArgumentNullException(nameof(indexerService));
            _metadataTypeBuilder = metadataTypeBuilder ?? throw new ArgumentNullException(nameof(metadataTypeBuilder));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _serviceScopeFactory = serviceScopeFactory ?? throw new ArgumentNullException(nameof(serviceScopeFactory));
            _crawlerSettings = crawlerCfg ?? throw new ArgumentNullException(nameof(crawlerCfg));
            _timeLogger = timeLogger;
            _serviceProvider = serviceProvider;

            if (crawlerDataContext is null)
            {
                throw new ArgumentNullException(nameof(crawlerDataContext));
            }
        }

        /// <inheritdoc/>
        public async Task IndexAsync(CancellationToken cancellationToken)
        {
            var threads = new List<Task>();

            // A count of zero or less starts no workers, so the method returns at once.
            for (var i = 0; i < _crawlerSettings.IndexThreadsCount; i++)
            {
                var task = Task.Run(async () =>
                {
                    // Each worker gets its own scope, so the scoped services and the database
                    // context below are never shared between workers.
                    using var scope = _serviceScopeFactory.CreateScope();
                    var serviceProvider = scope.ServiceProvider;
                    var sourceMetadataService = serviceProvider.GetRequiredService<ISourceMetadataService>();
                    var dataConnector = serviceProvider.GetRequiredService<IDataConnectorService>();
                    var eventQueueService = serviceProvider.GetRequiredService<IEventQueueService>();
                    var middlewareContextFactory = serviceProvider.GetRequiredService<IMiddlewareContextFactory>();

                    var mutationContext = await middlewareContextFactory.CreateMutationContextAsync(UserId, null, cancellationToken);
                    var dbContext = mutationContext.Db;

                    // Metadata is read once per worker; if it is null or has no entities, the
                    // worker ends without touching the queues.
                    var metadata = await sourceMetadataService.GetMetadataAsync(cancellationToken);

                    if (metadata?.Entities is not null)
                    {
                        while (true)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            // The budget is reset each round and shared by the three queues in
                            // order. Example: with MaxItemsGetCount 100 and 60 update events, the
                            // dead-letter queue is asked for at most 40 and the reindex queue for
                            // whatever is left after that.
                            var restMaxItems = _crawlerSettings.MaxItemsGetCount;
                            var updateEventResult = await eventQueueService.GetBulkFromQueueAsync<UpdateEvent>(false, restMaxItems, cancellationToken);

                            if (updateEventResult?.Count > 0)
                            {
                                await ProcessEventBatch(updateEventResult, metadata, dataConnector, eventQueueService, dbContext, cancellationToken);

                                restMaxItems -= updateEventResult.Count;

                                if (restMaxItems < 1)
                                {
                                    // A full budget of updates restarts the round, so dead-letter
                                    // and reindex events are read only in rounds where updates
                                    // fall short of the budget.
                                    continue;
                                }
                            }

                            var deadLetterEventResult = await eventQueueService.GetBulkFromQueueAsync<DeadLetterEvent>(false, restMaxItems, cancellationToken);

                            if (deadLetterEventResult?.Count > 0)
                            {
                                await ProcessEventBatch(deadLetterEventResult, metadata, dataConnector, eventQueueService, dbContext, cancellationToken);

                                restMaxItems -= deadLetterEventResult.Count;

                                if (restMaxItems < 1)
                                {
                                    continue;
                                }
                            }

                            var reindexEventResult = await eventQueueService.GetBulkFromQueueAsync<ReindexEvent>(false, restMaxItems, cancellationToken);

                            if (reindexEventResult?.Count > 0)
                            {
                                await ProcessEventBatch(reindexEventResult, metadata, dataConnector, eventQueueService, dbContext, cancellationToken);
                            }
                            else if ((updateEventResult is null || updateEventResult.Count < 1) &&
                                    (deadLetterEventResult is null || deadLetterEventResult.Count < 1) &&
                                    (reindexEventResult is null || reindexEventResult.Count < 1))
                            {
                                break;
                            }
                        }
                    }
                }, cancellationToken);

                threads.Add(task);
            }

            // Blocks until every worker ends; an exception from any worker comes out wrapped in an
            // AggregateException, and cancellation makes the wait throw
            // OperationCanceledException.
            Task.WaitAll(threads.ToArray(), cancellationToken);

            await Task.CompletedTask;
        }

        /// <summary>
        /// Each item pairs a queue event with its queue Id: Event.Id names the source record, while
        /// the queue Id is what gets acknowledged at the end. Throwing anywhere before the
        /// acknowledgement leaves the whole batch unacknowledged and drops the dead letters
        /// gathered so far.
        /// </summary>
        private async Task ProcessEventBatch<T>(IEnumerable<(T Event, object Id)?> eventsToProcess, SourceMetadata metadata, IDataConnectorService dataConnector, IEventQueueService eventQueueService, IDbContext dbContext, CancellationToken cancellationToken) where T : BaseQueueEvent
        {
            // Keyed by dead-letter event Id, so one record failing in several steps yields one
            // dead-letter entry.
            var idErrorEvents = new Dictionary<object, DeadLetterEvent>();

            // Events go to the entity whose NameInSource equals their ContextFieldName;
            // SingleOrDefault throws if two entities share a name, and events with no match fall
            // into the null group, which is skipped but still acknowledged below.
            foreach (var group in eventsToProcess.GroupBy(e => metadata.Entities.SingleOrDefault(entity => entity.NameInSource == e!.Value.Event.ContextFieldName)))
            {
                var events = group.Select(e => e!.Value.Event).ToArray();
                var entity = group.Key;

                if (entity is not null)
                {
                    // Throws if the entity has no primary-key property; this name is used to read
                    // the key back from the dynamic-type fields.
                    var entityPrimaryKeyName = entity.Properties.First(x => x.IsPrimaryKey).Name;

                    // The id type of the first event in the group stands for all of them; an enum,
                    // array, interface or pointer id aborts the whole batch with
                    // NotSupportedException.
                    var idType = events.FirstOrDefault()?.Id.GetType();

                    if (idType is null || idType.IsEnum || idType.IsArray || idType.IsInterface ||
                        idType.IsPointer)
                    {
                        throw new NotSupportedException();
                    }

                    var entityName = entity.NameInSource;
                    var entityType = dataConnector.GetContextType(entityName);
                    // The dynamic type has one public field per metadata property; the loaded
                    // objects and the documents sent to the index are instances of it.
                    var dynamicType = _metadataTypeBuilder.GetDynamicType(metadata, entity, entityType);
                    var typeFieldGroups = entity.GetTypeFieldGroups(dynamicType, metadata);
                    var processParameter = ExpressionHelper.GetExpressionParameter(entityType);
                    var selectExpression = ExpressionHelper.GetDynamicTypeSelectExpression(metadata, entity, dynamicType, entityType, processParameter, true);

                    // Besides the filter on the event ids, this returns those ids as strings;
                    // stringIds is the common key used later to match loaded records, index errors
                    // and events.
                    var whereExpression = ExpressionHelper.GetWhereIdExpression(entityType, events.Select(e => e.Id).ToArray(), entity.Properties.Where(p => p.IsPrimaryKey).ToArray(), processParameter, dbContext);
                    var expression = whereExpression.expression;
                    var stringIds = whereExpression.stringIds;

                    var objects = new List<object>();
                    var resultDataFilesInfo = new Dictionary<object, DataFileInfo?>();

                    // With any blob property, records are loaded whole and copied field by field
                    // so file content can be fetched per record; otherwise the select expression
                    // projects them straight into the dynamic type.
                    if (entity.Properties.Any(p => p.Type == SourceMetadata.PropertyType.Blob))
                    {
                        var query = dataConnector
                            .GetObjectsQuery(entityName, expression, processParameter: processParameter, type: dynamicType)
                            .ConvertBinaryAnyToUnary();

                        var rawObjects = await query.ToArrayAsync(cancellationToken);

                        foreach (var rawObject in rawObjects)
                        {
                            var keyedEntity = rawObject as IKeyedEntity;
                            var hasContent = true;
                            // A fresh dynamic-type instance per record; Default properties are
                            // copied from the loaded entity by reflection, Blob properties are
                            // filled from the blob provider.
                            var obj = Activator.CreateInstance(dynamicType);
                            DataFileInfo? info = null;

                            foreach (var property in entity.Properties)
                            {
                                var destinationField = dynamicType.GetField(property.Name);

                                if (property.Type == SourceMetadata.PropertyType.Default)
                                {
                                    var sourceProperty = entityType.GetProperty(property.Name);
                                    destinationField.SetValue(obj, sourceProperty.GetValue(keyedEntity));
                                }

                                if (property.Type == SourceMetadata.PropertyType.Blob)
                                {
                                    try
                                    {
                                        // Reads the key from the fields already copied into obj,
                                        // for the log line and dead-letter entry.
                                        var objId = obj.GetType().GetField(entityPrimaryKeyName).GetValue(obj);
                                        // A provider registered under the event type T wins;
                                        // otherwise the unkeyed one is used.
                                        var dataFileProvider = _serviceProvider.GetKeyedService<IIndexerBlobProvider>(typeof(T)) ?? _serviceProvider.GetService<IIndexerBlobProvider>();

                                        var arguments = new DataFileInfoArguments
                                        {
                                            Handle = keyedEntity[property.Name] as Handle,
                                            UserId = UserId,
                                            MaxFileSizeInBytes = _crawlerSettings.MaxFileSizeInBytes is not 0 ? _crawlerSettings.MaxFileSizeInBytes : MaxFileSizeInBytes
                                        };

                                        info = await dataFileProvider.GetDataFileInfoAsync(arguments, cancellationToken);

                                        // A file with no content drops the record without a
                                        // dead-letter entry; since it is then missing from the
                                        // loaded objects, its id is deleted from the index further
                                        // down.
                                        if (string.IsNullOrEmpty(info.ContentBase64))
                                        {
                                            hasContent = false;

                                            _logger.LogWarning(
                                                "[EMPTY CONTENT] {fileName} {type} был пропущен. Id - {objectId}",
                                                info.Name,
                                                info.ContentType,
                                                objId);
                                        }
                                        else
                                        {
                                            // With several blob properties each gets its own info,
                                            // but info keeps only the last one for
                                            // resultDataFilesInfo.
                                            destinationField.SetValue(obj, info);
                                        }
                                    }
                                    catch (System.Exception exception)
                                    {
                                        // A failed fetch both dead-letters the record and, because
                                        // it is not added to objects, gets its id deleted from the
                                        // index below.
                                        hasContent = false;

                                        var objId = obj.GetType().GetField(entityPrimaryKeyName).GetValue(obj);

                                        AddOrUpdateDeadLetterEvent(idErrorEvents, objId.ToString(), "Error on GetDataFileInfoAsync", events, stringIds, exception);
                                    }
                                }
                            }

                            // Фильтруем объекты у которых не оказалось элемента контента.
                            if (hasContent)
                            {
                                objects.Add(obj);
                                // The file info per object lets SplitObjects account for file
                                // sizes and gives the serialization error message its file
                                // details.
                                resultDataFilesInfo.Add(obj, info);
                            }
                        }
                    }
                    else
                    {
                        var query = dataConnector
                            .GetObjectsQuery(entityName, expression, selectExpression, processParameter, dynamicType)
                            .ConvertBinaryAnyToUnary();

                        objects = await query.ToListAsync(cancellationToken);
                    }

                    // Обработка ошибок, там где не удалось получить объекты(БД): ids that none of
                    // the loaded records carries are deleted, even when none was loaded.
                    {
                        // Keys are compared as strings. Example: events for ids 1, 2 and 3 with
                        // records 1 and 3 loaded leave "2" to be deleted from the index.
                        var foundIds = objects.Select(x => x.GetType().GetField(entityPrimaryKeyName).GetValue(x).ToString()).ToHashSet();

                        var idDeleteEvents = new HashSet<string>();
                        foreach (var eventId in stringIds)
                        {
                            // The HashSet already ignores repeats, so duplicate event ids yield
                            // one delete.
                            if (!foundIds.Contains(eventId) && !idDeleteEvents.Contains(eventId))
                            {
                                idDeleteEvents.Add(eventId);
                            }
                        }

                        var indexName = entity.GetIndexName();

                        if (idDeleteEvents.Count > 0)
                        {
                            try
                            {
                                var deleteResponse = await _indexerService.DeleteFromIndexAsync(indexName, idDeleteEvents, cancellationToken);

                                // Ids the index rejected are dead-lettered one by one instead of
                                // failing the batch.
                                if (deleteResponse.ItemsWithErrors.Any())
                                {
                                    deleteResponse.ItemsWithErrors.ForEach(error => { AddOrUpdateDeadLetterEvent(idErrorEvents, error.Id, "Error on DeleteFromIndexAsync", events, stringIds, null, error.ResponseError); });
                                }
                            }
                            catch (Exception exception)
                            {
                                _logger.LogError(exception, "DELETE FROM INDEX EXCEPTION. ENTITY_TYPE: {fullName}. Ids: {@idEvents}", entityType.FullName, idDeleteEvents);
                                // Rethrowing a delete failure stops the batch before any add and
                                // before the acknowledgement.
                                throw;
                            }
                        }

                        // Iterates a copy because failing objects are removed from the list inside
                        // the loop.
                        foreach (var obj in objects.ToArray())
                        {
                            try
                            {
                                // A record whose custom fields fail is dead-lettered and left out
                                // of the add; its old index entry is not deleted, since deletes
                                // were already decided above.
                                await CrawlerHelper.SetCustomAsync(metadata, entity, entityType, obj, dataConnector, dbContext, null, cancellationToken);
                            }
                            catch (System.Exception exception)
                            {
                                var objId = obj.GetType().GetField(entityPrimaryKeyName).GetValue(obj);

                                AddOrUpdateDeadLetterEvent(idErrorEvents, objId.ToString(), "Error on SetCustomAsync", events, stringIds, exception);

                                objects.Remove(obj);
                            }
                        }

                        // Формируем батчи и добавление в очередь на индексацию
                        if (objects.Count > 0)
                        {
                            // Each part stays within MaxQueryLength, so a large batch becomes
                            // several AddToIndexAsync calls; a failure in one part does not undo
                            // parts already sent.
                            foreach (var objectsPart in CrawlerHelper.SplitObjects(objects, resultDataFilesInfo, MaxQueryLength))
                            {
                                try
                                {
                                    var addResponse = await _indexerService.AddToIndexAsync(indexName, typeFieldGroups, objectsPart.ToArray(), entity, cancellationToken);

                                    if (addResponse.ItemsWithErrors.Any())
                                    {
                                        addResponse.ItemsWithErrors.ForEach(error => { AddOrUpdateDeadLetterEvent(idErrorEvents, error.Id, "Error on AddToIndexAsync", events, stringIds, null, error.ResponseError); });
                                    }
                                }
                                catch (UnexpectedElasticsearchClientException exception)
                                {
                                    // A serialization failure makes the whole part fail, so the
                                    // part is resent one object at a time to isolate the objects
                                    // that cannot be serialized.
                                    if (exception.InnerException is Elasticsearch.Net.Utf8Json.Resolvers.AnonymousTypeSerializationException)
                                    {
                                        foreach (var obj in objectsPart)
                                        {
                                            try
                                            {
                                                var addResponse = await _indexerService.AddToIndexAsync(indexName, typeFieldGroups, new object[] { obj }, entity, cancellationToken);

                                                if (addResponse.ItemsWithErrors.Any())
                                                {
                                                    addResponse.ItemsWithErrors.ForEach(error => { AddOrUpdateDeadLetterEvent(idErrorEvents, error.Id, "Error on AddToIndexAsync", events, stringIds, null, error.ResponseError); });
                                                }
                                            }
                                            catch (System.Exception serializationException)
                                            {
                                                var objId = obj.GetType().GetField(entityPrimaryKeyName).GetValue(obj);
                                                var message = "Serialization error on AddToIndexAsync.";

                                                if (resultDataFilesInfo.TryGetValue(obj, out var info))
                                                {
                                                    // The file details appear only for objects that came
                                                    // through the blob branch.
                                                    message += $" File info: name {info.Name}, type {info.ContentType}, size {info.SizeInBytes}";
                                                }

                                                AddOrUpdateDeadLetterEvent(idErrorEvents, objId.ToString(), message, events, stringIds, serializationException);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        _logger.LogError(exception, "ElasticsearchClientException on AddToIndexAsync from EntityType: {typeName}.", entityType.FullName);

                                        // Rethrows with the original stack trace; being raised
                                        // inside a catch block, it is not caught by the general
                                        // catch below and leaves the method.
                                        ExceptionDispatchInfo.Capture(exception).Throw();
                                    }
                                }
                                catch (System.Exception exception)
                                {
                                    _logger.LogError(exception, "Error on AddToIndexAsync from EntityType: {typeName}.", entityType.FullName);
                                    // Any other add failure stops the batch unacknowledged,
                                    // including parts not yet sent.
                                    throw;
                                }
                            }
                        }
                    }
                }
            }

            // Cancellation here leaves the dead letters unqueued and the batch unacknowledged, so
            // its events can be read again.
            cancellationToken.ThrowIfCancellationRequested();

            if (idErrorEvents.Count > 0)
            {
                // Dead letters are queued before the acknowledgement; if queueing throws, the
                // original events stay unacknowledged.
                await eventQueueService.AddBulkToQueueAsync(idErrorEvents.Values, cancellationToken);
            }

            // Отметить обработанное событие , удаляем из очереди
            try
            {
                // Every event in the batch is acknowledged, including those of unknown entities
                // and those just re-queued as dead letters.
                await eventQueueService.AcknowledgeBulkInQueueAsync<T>(eventsToProcess.Select(e => e!.Value.Id).ToArray(), cancellationToken);
            }
            catch (System.Exception exception)
            {
                // The message names the queue Id of the last event in the batch; the original
                // error is kept as the inner exception.
                throw new IndexerException($"При акноуледже батча с последним элементом {eventsToProcess.Last()!.Value.Id} произошла ошибка", exception);
            }
        }

        /// <summary>
        /// Finds the queue event for entityId among the batch and builds a dead-letter copy of it;
        /// if no event matches, nothing is recorded and the record is silently acknowledged with
        /// the rest.
        /// </summary>
        private void AddOrUpdateDeadLetterEvent<T>(IDictionary<object, DeadLetterEvent> deadLetterEvents, string entityId, string reason, IReadOnlyList<T> events, IList<string> stringIds, Exception? exception, string? exceptionMessage = null) where T : BaseQueueEvent
        {
            reason ??= string.Empty;

            var nativeEvent = CrawlerHelper.GetEventById(events, stringIds, entityId, _logger);

            if (nativeEvent is null)
            {
                return;
            }

            DeadLetterEvent dlqEvent;

            if (nativeEvent is DeadLetterEvent deadLetterEvent)
            {
                // An event that was already a dead letter keeps counting: its ReceiveCount grows
                // by one on each failed pass, and it is logged through the time logger under a key
                // made of the context field name and entity id.
                dlqEvent = new DeadLetterEvent(nativeEvent, reason, deadLetterEvent.ReceiveCount + 1);
                _timeLogger.LogWarning($"DLQ{nativeEvent.ContextFieldName + entityId}", "[DLQ].{entitiesName} {entityId} {reason}. {exception}", nativeEvent.ContextFieldName, entityId, reason, exception?.ToString() ?? exceptionMessage);
            }
            else
            {
                // A first failure starts the count at 1 and is always logged as an error, with the
                // exception if there is one, otherwise with the index error message.
                dlqEvent = new DeadLetterEvent(nativeEvent, reason, 1);

                if (exception is not null)
                {
                    _logger.LogError(exception, "[DLQ].{entitiesName} {entityId} {reason}. ", nativeEvent.ContextFieldName, entityId, reason);
                }
                else
                {
                    _logger.LogError("[DLQ].{entitiesName} {entityId} {reason}. {exceptionMessage}", nativeEvent.ContextFieldName, entityId, reason, exceptionMessage);
                }
            }


            // On a repeat failure of the same record in this batch only Error is copied onto the
            // existing entry; its reason and count stay as first recorded.
            if (deadLetterEvents.ContainsKey(dlqEvent.Id))
            {
                deadLetterEvents[dlqEvent.Id].Error = dlqEvent.Error;
            }
            else
            {
                deadLetterEvents.Add(dlqEvent.Id, dlqEvent);
            }
        }
    }
}
