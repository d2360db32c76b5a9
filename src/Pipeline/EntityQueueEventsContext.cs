using Briraria.Platform.Search.Indexer.Services.Common;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;

/// <summary>
/// Events and loaded records for one entity within one read pass.
/// </summary>
public class EntityQueueEventsContext
{
    public Entity Entity { get; init; }

    /// <summary>
    ///     Events
    /// </summary>
    public List<BaseQueueEvent> QueueEvents { get; init; }

    /// <summary>
    ///     Id объектов которые будут загружены из источниками
    /// </summary>
    public string[] EventObjectIds { get; set; }

    /// <summary>
    ///     Связь data файла с Id записи.
    /// </summary>
    public Dictionary<string, DataFileInfo> ObjectsFileInfo { get; set; }

    /// <summary>
    /// Each item is posted to the parallel send block, so items must be independent of each other.
    /// </summary>
    public IReadOnlyCollection<EntitiesSendToIndexContext> EntitiesContexts { get; set; }

    /// <summary>
    /// Collects dead-letter events raised while loading this entity's data.
    /// </summary>
    public List<DeadLetterEvent> Dlq { get; } = new();
}
