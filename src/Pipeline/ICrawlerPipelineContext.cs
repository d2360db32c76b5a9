using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;

/// <summary>
/// Context passed through the pipeline. The pipeline loops on HasNext and requeues CreateNext
/// results.
/// </summary>
public interface ICrawlerPipelineContext
{
    Entity Entity { get; }

    /// <summary>
    /// When QueueEventObjects is set this must not be null, since the pipeline reads its Count.
    /// </summary>
    IReadOnlyCollection<EntityQueueEventsContext> EntityEventQueueContexts { get; set; }

    ICrawlerPipelineContext CreateNext();

    /// <summary>
    ///     Есть следующая страница
    /// </summary>
    bool HasNext { get; set; }

    /// <summary>
    ///     Ключ объекта / объект с ключом
    ///     Example:
    ///     1. { metadata, <CitizenId>{Id, Link...}, <FlatId>{Id, Link...}}
    ///     2. { Index, Shard, Key = {"test": "105c1d63-6351-4a05-ba75-0b419c722301"}, Event = Changed }
    /// </summary>
    object QueueEventObjects { get; set; }
}
