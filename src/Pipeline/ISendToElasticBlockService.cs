using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;

/// <summary>
/// Pipeline step that indexes the documents of an events context.
/// </summary>
public interface ISendToElasticBlockService
{
    /// <summary>
    /// Envía los documentos a ElasticSearch
    /// </summary>
    /// <param name="eventsContext"></param>
    /// <param name="entity"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<EventsContext<TEvent>> ExecuteAsync<TEvent>(
            EventsContext<TEvent> eventsContext,
            Entity entity,
            CancellationToken cancellationToken)
        where TEvent : BaseQueueEvent;
}
