using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;

namespace Briraria.Platform.Search.Indexer.Services.Components.Crawler;

/// <summary>
/// The saved progress of a reindex: its state and the last queued key of each entity.
/// </summary>
public interface ICrawlerDataContext
{
    /// <summary>
    /// New when nothing is saved; a saved key comes back as a JObject.
    /// </summary>
    Task<(IndexingState State, Dictionary<Entity, object> LastIndexedEntities)> GetStateAsync(CancellationToken cancellationToken);

    Task SetStateAsync(IndexingState state, CancellationToken cancellationToken);

    /// <summary>
    /// Replaces all saved keys.
    /// </summary>
    Task UpdateLastIndexedEntitiesAsync(Dictionary<Entity, object> lastIndexedEntities, CancellationToken cancellationToken);

    Task SetLastIndexedEntityAsync(Entity entity, object lastId, CancellationToken cancellationToken);
}
