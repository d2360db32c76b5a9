using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;

namespace Briraria.Platform.Search.Indexer.Services.Components.Crawler;

public interface IReindexManager
{
    IndexingState State { get; }

    Task ReindexAsync(Entity[] entities, CancellationToken cancellationToken);

    Task FullReindexAsync(CancellationToken cancellationToken);
}
