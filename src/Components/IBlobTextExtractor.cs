namespace Briraria.Platform.Search.Indexer.Services.Components;

/// <summary>
/// Extracts the text of a stored file of one content type.
/// </summary>
public interface IBlobTextExtractor
{
    Task<string> ExtractAsync(Stream stream, CancellationToken cancellationToken);
}
