using Newtonsoft.Json;

namespace Briraria.Platform.Search.Indexer.Services.Components.Metadata;

/// <summary>
/// Reads the metadata file once and keeps it.
/// </summary>
public class SourceMetadataService : ISourceMetadataService
{
    private readonly Lazy<Task<SourceMetadata>> _metadata;

    public SourceMetadataService(string metadataFile)
    {
        _metadata = new Lazy<Task<SourceMetadata>>(async () =>
            JsonConvert.DeserializeObject<SourceMetadata>(await File.ReadAllTextAsync(metadataFile)));
    }

    public Task<SourceMetadata> GetMetadataAsync(CancellationToken cancellationToken) => _metadata.Value;
}
