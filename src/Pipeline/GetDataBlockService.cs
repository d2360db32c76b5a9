/*
 * Loads the source records behind a batch of queue events and groups them into one or more
 * EventsContext batches for indexing. The events' ids become a where-expression, and a map from
 * string id to events links query results back to their events. If the entity has Blob properties,
 * each record is copied into a runtime-built type and its file info is fetched. A new batch starts
 * whenever the summed file sizes reach the configured limit. Ids that fail go to dead letters, and
 * ids the source no longer returns are deleted from the search index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Aspose.Cells;
using Aspose.Pdf;
using Briraria.Platform.Search.Indexer.Services.Common;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using Briraria.Platform.Search.Indexer.Services.Components.Indexer;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;
using Briraria.Platform.Search.Indexer.Services.Components.MetadataTypeBuilder;
using Briraria.Platform.Search.Indexer.Services.Extensions;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware;
using Elasticsearch.Net;
using LinqKit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;
using Microsoft.EntityFrameworkCore;
using Briraria.Platform.Settings.Search.Indexer;
using Briraria.Platform.Storage.Blob;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline
{
    public class GetDataBlockService : IGetDataBlockService
    {
        /// <summary>
        /// Used to resolve the blob provider for each call, keyed by the event type.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly ISourceMetadataService _sourceMetadataService;
        private readonly IDataConnectorService _dataConnector;
        private readonly IMiddlewareContextFactory _middlewareContextFactory;
        private readonly IMetadataTypeBuilder _metadataTypeBuilder;
        private readonly IIndexerService _indexerService;
        private readonly ILogger<GetDataBlockService> _logger;
        private readonly DeadLetterHelperService _deadLetterHelperService;
        private readonly CrawlerCfg _crawlerCfg;

        public GetDataBlockService(
            IServiceProvider serviceProvider,
            ISourceMetadataService sourceMetadataService,
            IDataConnectorService dataConnector,
            IMiddlewareContextFactory middlewareContextFactory,
            IMetadataTypeBuilder metadataTypeBuilder,
            IIndexerService indexerService,
            ILogger<GetDataBlockService> logger,
            DeadLetterHelperService deadLetterHelperService,
            CrawlerCfg crawlerCfg
        )
        {
            _serviceProvider = serviceProvider;
            _sourceMetadataService = sourceMetadataService;
            _dataConnector = dataConnector;
            _middlewareContextFactory = middlewareContextFactory;
            _metadataTypeBuilder = metadataTypeBuilder;
            _indexerService = indexerService;
            _logger = logger;
            _deadLetterHelperService = deadLetterHelperService;
            // The config is stored as returned by WithDefaultValues, so MaxQueryLength read during
            // blob batching comes from that result, not the raw argument.
            _crawlerCfg = crawlerCfg.WithDefaultValues();
        }

        /// <summary>
        /// Returns at least one context, because the first one is created before any query runs.
        /// Every context shares the same id-to-events map. Events for failed or deleted ids are
        /// appended to whichever context is current at the end. If the index delete throws, the
        /// exception propagates and nothing is returned.
        /// </summary>
        public async Task<IEnumerable<EventsContext<TEvent>>> ExecuteAsync<TEvent>(
            IReadOnlyList<TEvent> events,
            SourceMetadata.Entity entity,
            string crawlerUserId,
            CancellationToken cancellationToken
        )
            where TEvent : BaseQueueEvent
        {
            var sw = Stopwatch.StartNew();
            var eventContextList = new List<EventsContext<TEvent>>();
            // Ids whose record failed or had empty blob content. Their events are still attached
            // to the final context and they are excluded from deletion.
            var responseExceptionList = new HashSet<string>();
            // Every id returned by the source, including ones that later failed. Any requested id
            // absent from this set and from the failure set is treated as deleted.
            var objectsProcessed = new HashSet<string>();
            // A provider registered under typeof(TEvent) wins. Otherwise the default registration
            // is used, and GetRequiredService throws if that is missing too.
            var indexerBlobProvider = _serviceProvider.GetKeyedService<IIndexerBlobProvider>(typeof(TEvent))
                ?? _serviceProvider.GetRequiredService<IIndexerBlobProvider>();

            // The Db from this context is passed both to the where-expression builder and to every
            // SetCustomAsync call below.
            var middlewareContext = await _middlewareContextFactory.CreateMutationContextAsync(crawlerUserId, null, cancellationToken);
            var dbContext = middlewareContext.Db;
            var sourceMetadata = await _sourceMetadataService.GetMetadataAsync(cancellationToken);

            var nameInSource = entity.NameInSource;
            var dataConnectorContextType = _dataConnector.GetContextType(nameInSource);

            // The runtime type the records are shaped into. The select expression built next is
            // used only by the non-blob branch; the blob branch queries without a projection.
            var dynamicType = _metadataTypeBuilder.GetDynamicType(sourceMetadata, entity, dataConnectorContextType);
            var expressionParameter =
                ExpressionHelper.GetExpressionParameter(dataConnectorContextType);

            var selectExpression =
                ExpressionHelper.GetDynamicTypeSelectExpression(sourceMetadata,
                                                                 entity,
                                                                 dynamicType,
                                                                 dataConnectorContextType,
                                                                 expressionParameter);

            // The primary-key properties drive both the id filter and CrawlerHelper.GetStringId.
            // Both must use the same keys so that returned records match the map keys.
            var propertyPrimaryKeys = entity.Properties.Where(p => p.IsPrimaryKey).ToArray();

            var ids = events.Select(e => e.Id).ToArray();

            // stringIds is read by index alongside events in the next loop, which relies on it
            // having the same order as the events list.
            var (wherePrimaryKeyExpression, stringIds) = ExpressionHelper.GetWhereIdExpression(
                dataConnectorContextType,
                ids,
                propertyPrimaryKeys,
                expressionParameter,
                dbContext
            );

            // Several events can share one id, so each key holds a list. For example, events A and
            // B for id "x" and C for id "y" give "x"→[A,B] and "y"→[C].
            Dictionary<string, List<TEvent>> eventStringIdMap = new Dictionary<string, List<TEvent>>(stringIds.Length);
            for (int i = 0; i < stringIds.Length; ++i)
            {
                if (!eventStringIdMap.TryGetValue(stringIds[i], out List<TEvent> currentEvents))
                {
                    currentEvents = [];
                    eventStringIdMap[stringIds[i]] = currentEvents;
                }

                currentEvents.Add(events[i]);
            }

            EventsContext<TEvent> currentEventContext = new() { EventsStringIdMap = eventStringIdMap };
            eventContextList.Add(currentEventContext);

            // In the blob path, full records are read without projection. Each one is then copied
            // into a fresh dynamic instance so file info can be set on the Blob fields.
            if (entity.Properties.Any(p => p.Type == SourceMetadata.PropertyType.Blob))
            {
                long sumQueryLength = 0;

                var objects = await _dataConnector.GetObjectsQuery(
                    nameInSource,
                    wherePrimaryKeyExpression,
                    null,
                    expressionParameter,
                    dynamicType
                ).ToArrayAsync(cancellationToken);

                foreach (var obj in objects)
                {
                    // Checked once per record, so a cancelled batch stops between records.
                    cancellationToken.ThrowIfCancellationRequested();

                    var keyedEntity = obj as IKeyedEntity;
                    var success = true;
                    // Only Long values and Blob file info are written into this instance inside
                    // the property loop before SetCustomAsync runs.
                    var dynamicObject = Activator.CreateInstance(dynamicType);
                    var stringId = CrawlerHelper.GetStringId(obj, propertyPrimaryKeys);
                    objectsProcessed.Add(stringId);
                    DataFileInfo dataFileInfo = null;

                    foreach (var property in entity.Properties)
                    {
                        var fieldInfo = dynamicType.GetField(property.Name);
                        if (property.Type == SourceMetadata.PropertyType.Long)
                        {
                            PropertyInfo pr = dataConnectorContextType.GetProperty(property.Name);
                            fieldInfo.SetValue(dynamicObject, pr.GetValue(keyedEntity));
                        }

                        if (property.Type == SourceMetadata.PropertyType.Blob)
                        {
                            try
                            {
                                // The handle is read through the IKeyedEntity indexer by property
                                // name, and the crawler user id is passed for the blob lookup.
                                var dataFileInfoArguments = new DataFileInfoArguments
                                {
                                    Handle = keyedEntity[property.Name] as Handle,
                                    UserId = crawlerUserId,
                                };
                                dataFileInfo =
                                    await indexerBlobProvider.GetDataFileInfoAsync(dataFileInfoArguments, cancellationToken);

                                // If GetDataFileInfoAsync returns null, this call throws
                                // NullReferenceException. That exception is caught by the general
                                // handler below and dead-lettered.
                                if (EmptyContent(dataFileInfo))
                                {
                                    success = false;
                                    _logger.LogWarning(
                                            "Content is empty on Type={Type} Property={Property} Id={Id}. Skipped.",
                                            entity.Name,
                                            property.Name,
                                            stringId
                                        );
                                    // No dead letter is added for empty content, but the id is
                                    // recorded so its events still reach the final context and it
                                    // is not deleted from the index.
                                    responseExceptionList.Add(stringId);
                                    // This continue only moves to the next property. The record is
                                    // dropped later because success is now false.
                                    continue;
                                }

                                // A missing size counts as zero, so such files never trigger a new
                                // batch.
                                var queryPartLength = dataFileInfo.SizeInBytes ?? 0;
                                // For example, with a limit of 100 and sizes 60 then 50: 0+60 is
                                // under the limit, so the sum becomes 60. Then 60+50=110 reaches
                                // the limit, so a new context opens, the sum resets, and the
                                // second record lands there with a sum of 50. A single file at or
                                // above the limit opens a new context even when the sum is 0.
                                if (sumQueryLength + queryPartLength >= _crawlerCfg.MaxQueryLength)
                                {
                                    currentEventContext = new EventsContext<TEvent> { EventsStringIdMap = eventStringIdMap };
                                    eventContextList.Add(currentEventContext);
                                    sumQueryLength = 0;
                                }
                                sumQueryLength += queryPartLength;
                                fieldInfo.SetValue(dynamicObject, dataFileInfo);
                            }
                            catch (FinalDeadLetterException deadLetterException)
                            {
                                success = false;
                                _deadLetterHelperService.AddFinalDeadLetter<TEvent>(currentEventContext.FinalDeadLetters,
                                                                                    eventStringIdMap,
                                                                                    stringId,
                                                                                    deadLetterException);
                                responseExceptionList.Add(stringId);
                                continue;
                            }
                            catch (Exception exception)
                            {
                                success = false;
                                _deadLetterHelperService.AddDeadLetterEvent<TEvent>(currentEventContext.DeadLetterEvents,
                                                                                    eventStringIdMap,
                                                                                    stringId,
                                                                                    "Error on GetDataFileInfoAsync",
                                                                                    exception,
                                                                                    null);
                                responseExceptionList.Add(stringId);
                                continue;
                            }
                        }
                    }

                    // Checked again after the blob fetches, before the custom step, for the same
                    // record.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Failed records skip SetCustomAsync, and their size already added to the
                    // running sum is not subtracted.
                    if (!success) continue;

                    try
                    {
                        // Runs the entity's custom step on the dynamic instance rather than on the
                        // raw query result.
                        await CrawlerHelper.SetCustomAsync(sourceMetadata, entity, dataConnectorContextType, dynamicObject, _dataConnector, dbContext, null, cancellationToken);
                    }
                    catch (Exception exception)
                    {
                        success = false;
                        _deadLetterHelperService.AddDeadLetterEvent<TEvent>(currentEventContext.DeadLetterEvents,
                                                                            eventStringIdMap,
                                                                            stringId,
                                                                            "Error on SetCustomAsync",
                                                                            exception,
                                                                            null);
                        responseExceptionList.Add(stringId);
                    }

                    if (success)
                    {
                        // The record, its events and its file info go to the context that is
                        // current now, which may be a newer batch than the one the previous record
                        // joined.
                        currentEventContext.Objects.Add(dynamicObject);
                        if (eventStringIdMap.TryGetValue(stringId, out var dynEvents))
                        {
                            currentEventContext.Events.AddRange(dynEvents);
                        }

                        // Stores the file info of the last Blob property processed for this
                        // record.
                        currentEventContext.ObjectsFileInfo.Add(stringId, dataFileInfo);
                    }
                }
            }
            else
            {
                // In the non-blob path, the query projects straight into the dynamic type through
                // selectExpression. Each result is used as the object to index with no copying.
                cancellationToken.ThrowIfCancellationRequested();

                foreach (var obj in await _dataConnector.GetObjectsQuery(
                    nameInSource,
                    wherePrimaryKeyExpression,
                    selectExpression,
                    expressionParameter,
                    dynamicType
                ).ToListAsync(cancellationToken))
                {
                    var stringId = CrawlerHelper.GetStringId(obj, propertyPrimaryKeys);
                    objectsProcessed.Add(stringId);
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        await CrawlerHelper.SetCustomAsync(sourceMetadata, entity, dataConnectorContextType, obj, _dataConnector, dbContext, null, cancellationToken);
                        // The object and its events are added only after SetCustomAsync succeeds.
                        currentEventContext.Objects.Add(obj);
                        if (eventStringIdMap.TryGetValue(stringId, out var dynEvents))
                        {
                            currentEventContext.Events.AddRange(dynEvents);
                        }
                    }
                    catch (Exception exception)
                    {
                        // Non-blob failures are dead-lettered on the single current context, since
                        // this path never opens a second batch.
                        _deadLetterHelperService.AddDeadLetterEvent<TEvent>(currentEventContext.DeadLetterEvents,
                                                                            eventStringIdMap,
                                                                            stringId,
                                                                            "Error on SetCustomAsync",
                                                                            exception,
                                                                            null);
                        currentEventContext.Objects.Remove(obj);
                        responseExceptionList.Add(stringId);
                    }
                }
            }

            // Ids requested but neither returned nor failed are treated as removed at the source.
            // For example, requested "a","b","c" with only "a","b" returned puts "c" in this set.
            var objectsToDelete = new HashSet<string>();
            foreach (var stringId in stringIds)
            {
                if (!objectsProcessed.Contains(stringId) && !objectsToDelete.Contains(stringId) && !responseExceptionList.Contains(stringId))
                    objectsToDelete.Add(stringId);
            }

            // Events for failed ids are attached to the last context, not to the batch their
            // record would have joined.
            foreach (var exceptionId in responseExceptionList)
            {
                if (eventStringIdMap.TryGetValue(exceptionId, out var foundEvents))
                {
                    currentEventContext.Events.AddRange(foundEvents);
                }
            }

            // Events for ids being deleted from the index also ride on the last context.
            foreach (var deletedId in objectsToDelete)
            {
                if (eventStringIdMap.TryGetValue(deletedId, out var foundEvents))
                {
                    currentEventContext.Events.AddRange(foundEvents);
                }
            }
            cancellationToken.ThrowIfCancellationRequested();

            var indexName = entity.GetIndexName();

            if (objectsToDelete.Count > 0)
            {
                try
                {
                    // Per-item failures in the response become dead letters on the last context.
                    // They carry the response error instead of an exception.
                    var response = await _indexerService.DeleteFromIndexAsync(indexName, objectsToDelete, cancellationToken);
                    if (response.ItemsWithErrors.Any())
                    {
                        response.ItemsWithErrors.ForEach(error =>
                        {
                            _deadLetterHelperService.AddDeadLetterEvent(currentEventContext.DeadLetterEvents,
                                                                        eventStringIdMap,
                                                                        error.Id,
                                                                        "Error on DeleteFromIndexAsync",
                                                                        null,
                                                                        error.ResponseError);
                        });
                    }
                }
                catch (Exception exception)
                {
                    // The exception is logged with the id set and rethrown, so the caller receives
                    // no contexts for this block.
                    _logger.LogError(exception, "DELETE FROM INDEX EXCEPTION. ENTITY_TYPE: {fullName}. Ids: {@idEvents}", dataConnectorContextType.FullName, objectsToDelete);
                    throw;
                }
            }

            sw.Stop();

            // ErrorCount is the number of distinct failed ids, not the number of dead letters
            // written.
            _logger.LogInformation("Block={Block}, Entity={Entity}, EventsCount={EventsCount}, ProcessedCount={ProcessedCount}, ErrorCount={ErrorCount}, DeleteFromIndexCount={DeleteFromIndexCount}, Elapsed={Elapsed}ms",
                                    nameof(GetDataBlockService),
                                    entity.Name,
                                    ids.Length,
                                    objectsProcessed.Count,
                                    responseExceptionList.Count,
                                    objectsToDelete.Count,
                                    sw.ElapsedMilliseconds);

            return eventContextList;

        }

        /// <summary>
        /// A null or empty ContentBase64 counts as empty. Callers must pass a non-null
        /// dataFileInfo, or the property read throws.
        /// </summary>
        private static bool EmptyContent(DataFileInfo dataFileInfo)
        {
            return string.IsNullOrEmpty(dataFileInfo.ContentBase64);
        }
    }
}
