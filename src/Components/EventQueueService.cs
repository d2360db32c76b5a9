using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using Briraria.Platform.Settings.Search.Indexer;
using Newtonsoft.Json;
using Npgsql;
using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;

namespace Briraria.Platform.Search.Indexer.Services.Components;

/// <summary>
/// The queues in the PostgreSQL table event_queue (Sql/indexer.sql); an event is stored as JSON and
/// read back by Json.NET, so an object id comes back as a JObject. An event taken from a queue is
/// held from other readers for CrawlerCfg.RetryReceivePeriod milliseconds, so one whose reader
/// failed is received again after that; a dead letter likewise waits that long after its failure.
/// </summary>
public class EventQueueService : IEventQueueService
{
    private const string Receivable = "queue = @queue AND (locked_until IS NULL OR locked_until <= now())";

    private readonly NpgsqlDataSource _dataSource;
    private readonly CrawlerCfg _crawlerCfg;

    public EventQueueService(NpgsqlDataSource dataSource, CrawlerCfg crawlerCfg)
    {
        _dataSource = dataSource;
        _crawlerCfg = crawlerCfg;
    }

    public Task<IReadOnlyCollection<(T Event, object DeliveryIdentity)?>> GetBulkFromQueueAsync<T>(bool autoAcknowledge, long maxCount, CancellationToken cancellationToken) =>
        TakeAsync<T>($"SELECT id FROM event_queue WHERE {Receivable} ORDER BY id LIMIT @max FOR UPDATE SKIP LOCKED",
            autoAcknowledge, cancellationToken, ("max", maxCount));

    public Task<IReadOnlyCollection<(T Event, object DeliveryIdentity)?>> GetBulkFromQueueAsync<T>(Entity entity, IReadOnlyCollection<object> pendingDeliveryIdentities, long maxCount, CancellationToken cancellationToken) =>
        TakeAsync<T>($"SELECT id FROM event_queue WHERE {Receivable} AND payload->>'ContextFieldName' = @entity AND NOT id = ANY(@pending) ORDER BY id LIMIT @max FOR UPDATE SKIP LOCKED",
            false, cancellationToken, ("entity", entity.NameInSource), ("pending", pendingDeliveryIdentities.Cast<long>().ToArray()), ("max", maxCount));

    public async Task AddBulkToQueueAsync<T>(IEnumerable<T> events, CancellationToken cancellationToken)
    {
        var payloads = events.Select(e => JsonConvert.SerializeObject(e)).ToArray();
        var delay = typeof(T) == typeof(DeadLetterEvent) ? _crawlerCfg.RetryReceivePeriod : 0;
        await using var command = CreateCommand<T>("INSERT INTO event_queue (queue, payload, locked_until) SELECT @queue, unnest(@payloads)::jsonb, now() + make_interval(secs => @period / 1000.0)",
            ("payloads", payloads), ("period", delay));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task AcknowledgeBulkInQueueAsync<T>(IEnumerable<object> deliveryIdentities, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand<T>("DELETE FROM event_queue WHERE queue = @queue AND id = ANY(@ids)",
            ("ids", deliveryIdentities.Cast<long>().ToArray()));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task PurgeAsync<T>(CancellationToken cancellationToken)
    {
        await using var command = CreateCommand<T>("DELETE FROM event_queue WHERE queue = @queue");
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<long> GetItemsCountAsync<T>(CancellationToken cancellationToken)
    {
        await using var command = CreateCommand<T>("SELECT count(*) FROM event_queue WHERE queue = @queue");
        return (long)(await command.ExecuteScalarAsync(cancellationToken))!;
    }

    private async Task<IReadOnlyCollection<(T Event, object DeliveryIdentity)?>> TakeAsync<T>(string taken, bool autoAcknowledge, CancellationToken cancellationToken, params (string, object)[] parameters)
    {
        var sql = autoAcknowledge
            ? $"DELETE FROM event_queue WHERE id IN ({taken}) RETURNING id, payload::text"
            : $"UPDATE event_queue SET locked_until = now() + make_interval(secs => @period / 1000.0) WHERE id IN ({taken}) RETURNING id, payload::text";
        await using var command = CreateCommand<T>(sql, parameters.Append(("period", _crawlerCfg.RetryReceivePeriod)).ToArray());
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var events = new List<(T Event, object DeliveryIdentity)?>();
        while (await reader.ReadAsync(cancellationToken))
        {
            events.Add((JsonConvert.DeserializeObject<T>(reader.GetString(1)), reader.GetInt64(0)));
        }

        return events.Count == 0 ? null : events.OrderBy(e => (long)e!.Value.DeliveryIdentity).ToList();
    }

    private NpgsqlCommand CreateCommand<T>(string sql, params (string Name, object Value)[] parameters)
    {
        var command = _dataSource.CreateCommand(sql);
        command.Parameters.AddWithValue("queue", typeof(T).Name);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        return command;
    }
}
