namespace Briraria.Platform.Search.Indexer.Services.Components.Crawler;

public interface ICrawlerService
{
    /// <summary>
    /// The user under whom records are read.
    /// </summary>
    string UserId { get; set; }

    Task IndexAsync(CancellationToken cancellationToken);
}
