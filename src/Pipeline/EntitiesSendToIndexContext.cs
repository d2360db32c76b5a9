/*
 * Holds one package for the index: the entity event group it came from, the objects to send, and
 * the dead-letter events collected for it; CrawlerPipeline posts these to its parallel index-send
 * block.
 */
using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;

public class EntitiesSendToIndexContext
{
    public EntitiesSendToIndexContext(EntityQueueEventsContext entityQueueEventsContext)
    {
        EntityQueueEventsContext = entityQueueEventsContext;
    }

    public EntityQueueEventsContext EntityQueueEventsContext { get; }

    /// <summary>
    ///     Объекты одной сущности для отправки в индекс
    /// </summary>
    public IReadOnlyCollection<object> Objects { get; set; }

    public List<DeadLetterEvent> Dlq { get; } = new();
}
