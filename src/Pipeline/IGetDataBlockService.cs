using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;

/// <summary>
/// Pipeline step that loads the documents for queued events.
/// </summary>
public interface IGetDataBlockService
{
    /// <summary>
    /// Obtiene los documentos correspondientes a los eventos
    /// </summary>
    /// <param name="events">Eventos necesarios para procesar los documentos</param>
    /// <param name="entity"></param>
    /// <param name="crawlerUserId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<IEnumerable<EventsContext<TEvent>>> ExecuteAsync<TEvent>(
        IReadOnlyList<TEvent> events,
        Entity entity,
        string crawlerUserId,
        CancellationToken cancellationToken) where TEvent : BaseQueueEvent;
}
