/*
 * Indexes a batch of objects already gathered into an events context, sending them to the entity's
 * search index and recording per-item failures as dead-letter events on that same context. It
 * loads source metadata, builds a dynamic type for the entity, and derives the field groups and
 * index name. It then sends all objects in one bulk call. If the client throws with an
 * anonymous-type serialization inner exception, it resends the objects one at a time, so each
 * failing object becomes a dead-letter event instead of failing the whole batch. Any other
 * exception is logged and rethrown.
 */
using System.Diagnostics;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using Briraria.Platform.Search.Indexer.Services.Components.Indexer;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;
using Microsoft.Extensions.Logging;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Components.MetadataTypeBuilder;
using Briraria.Platform.Search.Indexer.Services.Extensions;
using Elasticsearch.Net;
using LinqKit;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;


public class SendToElasticBlockService : ISendToElasticBlockService
{
    private readonly ISourceMetadataService _sourceMetadataService;
    private readonly IDataConnectorService _dataConnectorService;
    private readonly IMetadataTypeBuilder _metadataTypeBuilder;
    private readonly IIndexerService _indexerService;
    private readonly ILogger<SendToElasticBlockService> _logger;
    /// <summary>
    /// Every failure path in this block adds entries through this helper instead of throwing.
    /// </summary>
    private readonly DeadLetterHelperService _deadLetterHelperService;

    public SendToElasticBlockService(
        ISourceMetadataService sourceMetadataService,
        IDataConnectorService dataConnectorService,
        IMetadataTypeBuilder metadataTypeBuilder,
        IIndexerService indexerService,
        ILogger<SendToElasticBlockService> logger,
        DeadLetterHelperService deadLetterHelperService)
    {
        _sourceMetadataService = sourceMetadataService;
        _dataConnectorService = dataConnectorService;
        _metadataTypeBuilder = metadataTypeBuilder;
        _indexerService = indexerService;
        _logger = logger;
        _deadLetterHelperService = deadLetterHelperService;
    }

    public async Task<EventsContext<TEvent>> ExecuteAsync<TEvent>(
        EventsContext<TEvent> eventsContext,
        Entity entity,
        CancellationToken cancellationToken) where TEvent : BaseQueueEvent
    {
        var sw = Stopwatch.StartNew();
        // Dead-letter count before this block runs; the final log subtracts it so ErrorCount
        // covers only failures added here, e.g. 3 on entry and 5 at the end logs 2.
        var beginDlqCount = eventsContext.DeadLetterEvents.Count;
        var sourceMetadata = await _sourceMetadataService.GetMetadataAsync(cancellationToken);

        var nameInSource = entity.NameInSource;
        // The context type feeds the dynamic type build and is also the type name written in the
        // error logs.
        var contextType = _dataConnectorService.GetContextType(nameInSource);
        var type = _metadataTypeBuilder.GetDynamicType(
                sourceMetadata,
                entity,
                contextType);

        // Field groups and index name are computed once and reused unchanged by both the bulk call
        // and the one-by-one retry.
        var fieldGroups = entity.GetTypeFieldGroups(type, sourceMetadata);
        var indexName = entity.GetIndexName();

        try
        {
            // The whole batch goes in a single call; ToArray hands the indexer a new array of the
            // context's objects.
            var indexResult = await _indexerService.AddToIndexAsync(
                indexName,
                fieldGroups,
                eventsContext.Objects.ToArray(),
                entity,
                cancellationToken);
            
            // Item-level failures come back in the result rather than as exceptions; each error Id
            // is resolved through the string-id map into a dead-letter event carrying the response
            // error text.
            if (indexResult.ItemsWithErrors.Any())
            {
                indexResult.ItemsWithErrors.ForEach(error => _deadLetterHelperService.AddDeadLetterEvent(
                    eventsContext.DeadLetterEvents, 
                    eventsContext.EventsStringIdMap, 
                    error.Id, 
                    $"Error on {nameof(_indexerService.AddToIndexAsync)}", 
                    exception: null,
                    exceptionMessage: error.ResponseError
                    ));
            }
        }
        catch (UnexpectedElasticsearchClientException e)
        {
            // Only this inner exception type leads to the per-object retry; any other client
            // exception takes the else branch.
            if (e.InnerException is Elasticsearch.Net.Utf8Json.Resolvers.AnonymousTypeSerializationException)
            {
                foreach (var eventObject in eventsContext.Objects)
                {
                    try
                    {
                        // Each object is resent alone so a failure can be tied to it; with 50
                        // objects and one that cannot be serialized, 49 can index and one becomes
                        // a dead-letter event.
                        var indexResult = await _indexerService.AddToIndexAsync(
                            indexName,
                            fieldGroups,
                            new[] { eventObject },
                            entity,
                            cancellationToken);

                        if (indexResult.ItemsWithErrors.Any())
                        {
                            indexResult.ItemsWithErrors.ForEach(error => _deadLetterHelperService.AddDeadLetterEvent(
                                eventsContext.DeadLetterEvents,
                                eventsContext.EventsStringIdMap,
                                error.Id,
                                $"Error on {nameof(_indexerService.AddToIndexAsync)}",
                                exception: null,
                                exceptionMessage: error.ResponseError
                            ));
                        }
                    }
                    catch (Exception ee)
                    {
                        // A thrown exception carries no item id, so the id is rebuilt from the
                        // object's primary-key properties to match the keys used by the context's
                        // maps.
                        var stringId = CrawlerHelper.GetStringId(eventObject, 
                            entity.Properties.Where(property => property.IsPrimaryKey));

                        var message = $"Serialization error on {nameof(_indexerService.AddToIndexAsync)}.";
                        // File name, content type and size are appended only when this object has
                        // an entry in ObjectsFileInfo.
                        if (eventsContext.ObjectsFileInfo.TryGetValue(stringId, out var fileInfo))
                        {
                            message += $" File info: name {fileInfo.Name}, type {fileInfo.ContentType}, size {fileInfo.SizeInBytes}";
                        }

                        _deadLetterHelperService.AddDeadLetterEvent(
                            eventsContext.DeadLetterEvents,
                            eventsContext.EventsStringIdMap,
                            stringId,
                            message,
                            exception: ee,
                            exceptionMessage: null
                        );
                    }
                }
            }
            else
            {
                // Logs the context type name and rethrows, so non-serialization client errors
                // abort the block.
                _logger.LogError(e, $"{nameof(ElasticsearchClientException)} on {nameof(IndexerService.AddToIndexAsync)} from EntityType: {{typeName}}."
                    , contextType.FullName);

                throw;
            }
        }
        catch (Exception e)
        {
            // Covers every other exception from the bulk call; the rethrow in the client-exception
            // branch does not reach here, since sibling catch clauses do not catch each other's
            // exceptions.
            sw.Stop();
            _logger.LogError(e, 
                $"Error on {nameof(IndexerService.AddToIndexAsync)} from EntityType: {{typeName}}. Elapsed {{Elapsed}}ms"
                , contextType.FullName
                , sw.ElapsedMilliseconds);
            throw;
        }

        sw.Stop();

        // Summary line reached only on success or after the per-object retry completes.
        _logger.LogInformation(
            "Block={Block}, Entity={Entity}, ObjectsCount={ObjectsCount}, ErrorCount={ErrorCount}, Elapsed={Elapsed}ms",
            nameof(SendToElasticBlockService),
            entity.Name,
            eventsContext.Objects.Count,
            eventsContext.DeadLetterEvents.Count - beginDlqCount,
            sw.ElapsedMilliseconds);

        // Returns the same context instance it received, possibly holding extra dead-letter
        // events.
        return eventsContext;
    }
}
