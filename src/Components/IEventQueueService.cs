using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;

namespace Briraria.Platform.Search.Indexer.Services.Components;

/// <summary>
/// Queues of events, one per event type. A delivery identity names an event taken from a queue.
/// </summary>
public interface IEventQueueService
{
    /// <summary>
    /// Takes up to maxCount events, held from other readers until acknowledged or a while has passed;
    /// null when the queue is empty.
    /// With autoAcknowledge they are removed at once.
    /// </summary>
    Task<IReadOnlyCollection<(T Event, object DeliveryIdentity)?>> GetBulkFromQueueAsync<T>(bool autoAcknowledge, long maxCount, CancellationToken cancellationToken);

    /// <summary>
    /// Takes up to maxCount events of the entity, leaving out those still pending; null when there are
    /// none.
    /// </summary>
    Task<IReadOnlyCollection<(T Event, object DeliveryIdentity)?>> GetBulkFromQueueAsync<T>(Entity entity, IReadOnlyCollection<object> pendingDeliveryIdentities, long maxCount, CancellationToken cancellationToken);

    Task AddBulkToQueueAsync<T>(IEnumerable<T> events, CancellationToken cancellationToken);

    /// <summary>
    /// Removes the events.
    /// </summary>
    Task AcknowledgeBulkInQueueAsync<T>(IEnumerable<object> deliveryIdentities, CancellationToken cancellationToken);

    Task PurgeAsync<T>(CancellationToken cancellationToken);

    Task<long> GetItemsCountAsync<T>(CancellationToken cancellationToken);
}
