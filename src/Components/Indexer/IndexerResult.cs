namespace Briraria.Platform.Search.Indexer.Services.Components.Indexer;

/// <summary>
/// The items of a bulk request that the server failed.
/// </summary>
public class IndexerResult
{
    public IReadOnlyList<IndexerItemError> ItemsWithErrors { get; init; } = [];
}

public class IndexerItemError
{
    public string Id { get; init; }

    /// <summary>
    /// The server's reason.
    /// </summary>
    public string ResponseError { get; init; }
}
