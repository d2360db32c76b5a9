namespace Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;

/// <summary>
/// Processes events from the dead-letter queue.
/// </summary>
public interface IDlqProcessService
{
    /// <summary>
    /// Procesa los eventos de DLQ (Dead Letter Queue)
    /// </summary>
    /// <param name="crawlerUserId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns>Cantidad de eventos procesados</returns>
    Task<int> ExecuteAsync(string crawlerUserId, CancellationToken cancellationToken);
}
