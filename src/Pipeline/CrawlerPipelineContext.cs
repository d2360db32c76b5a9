using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;

/// <summary>
/// Holds the state of one read pass for one entity, or for all entities when Entity is null.
/// </summary>
public class CrawlerPipelineContext : ICrawlerPipelineContext
{
    public CrawlerPipelineContext(Entity entity = null)
    {
        Entity = entity;
    }


    public IReadOnlyCollection<EntityQueueEventsContext> EntityEventQueueContexts { get; set; }

    public Entity Entity { get; }

    /// <summary>
    ///     Есть следующая сущность
    /// </summary>
    public bool HasNext { get; set; }

    /// <summary>
    ///     Ключ объекта / объект с ключом
    ///     Example:
    ///     1. { metadata, <CitizenId>{Id, Link...}, <FlatId>{Id, Link...}}
    ///     2. { Index, Shard, Key = {"test": "105c1d63-6351-4a05-ba75-0b419c722301"}, Event = Changed }
    /// </summary>
    public object QueueEventObjects { get; set; }

    /// <summary>
    /// The next pass keeps only the entity; events, queue contexts and HasNext start empty.
    /// </summary>
    public ICrawlerPipelineContext CreateNext()
    {
        return new CrawlerPipelineContext(Entity);
    }
}
