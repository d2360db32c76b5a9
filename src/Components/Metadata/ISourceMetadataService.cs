namespace Briraria.Platform.Search.Indexer.Services.Components.Metadata;

public interface ISourceMetadataService
{
    Task<SourceMetadata> GetMetadataAsync(CancellationToken cancellationToken);
}
