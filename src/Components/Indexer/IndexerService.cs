using System.Reflection;
using Briraria.Platform.Search.Indexer.Services.Crawler;
using Elasticsearch.Net;
using Newtonsoft.Json.Linq;
using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;

namespace Briraria.Platform.Search.Indexer.Services.Components.Indexer;

/// <summary>
/// Writes documents to Elasticsearch through the low-level client; documents go through the
/// client's own serializer.
/// </summary>
public class IndexerService : IIndexerService
{
    private readonly ElasticLowLevelClient _client;

    public IndexerService(string url)
    {
        _client = new ElasticLowLevelClient(new ConnectionConfiguration(new Uri(url)));
    }

    public Task<IndexerResult> AddToIndexAsync(string indexName, Dictionary<string, FieldInfo[]> fieldGroups, object[] objects, Entity entity, CancellationToken cancellationToken)
    {
        var keys = entity.Properties.Where(p => p.IsPrimaryKey).ToArray();
        var lines = new List<object>();
        foreach (var obj in objects)
        {
            lines.Add(new { index = new { _index = indexName, _id = CrawlerHelper.GetStringId(obj, keys) } });
            lines.Add(fieldGroups.ToDictionary(group => group.Key,
                group => group.Value.ToDictionary(field => field.Name, field => field.GetValue(obj))));
        }

        return BulkAsync(lines, cancellationToken);
    }

    public Task<IndexerResult> DeleteFromIndexAsync(string indexName, IEnumerable<string> ids, CancellationToken cancellationToken) =>
        BulkAsync(ids.Select(id => (object)new { delete = new { _index = indexName, _id = id } }).ToList(), cancellationToken);

    public async Task DeleteIndexAsync(string indexName, Type type, CancellationToken cancellationToken)
    {
        var deleted = await _client.Indices.DeleteAsync<StringResponse>(indexName, ctx: cancellationToken);
        if (!deleted.Success && deleted.HttpStatusCode != 404)
        {
            throw new IndexerException($"Не удалось удалить индекс {indexName}: {deleted.DebugInformation}");
        }

        EnsureSuccess(await _client.Indices.CreateAsync<StringResponse>(indexName, PostData.Empty, ctx: cancellationToken));
    }

    public async Task<bool> HasIndexAsync(string indexName, CancellationToken cancellationToken)
    {
        var response = await _client.Indices.ExistsAsync<VoidResponse>(indexName, ctx: cancellationToken);
        if (response.HttpStatusCode == 404)
        {
            return false;
        }

        EnsureSuccess(response);
        return true;
    }

    private async Task<IndexerResult> BulkAsync(List<object> lines, CancellationToken cancellationToken)
    {
        if (lines.Count == 0)
        {
            return new IndexerResult();
        }

        var response = await _client.BulkAsync<StringResponse>(PostData.MultiJson(lines), ctx: cancellationToken);
        EnsureSuccess(response);

        // A delete of a missing document answers 404 without an error: only items with an error fail.
        var errors = JObject.Parse(response.Body)["items"]!
            .Select(item => item.First!.First!)
            .Where(item => item["error"] != null)
            .Select(item => new IndexerItemError { Id = (string)item["_id"], ResponseError = (string)item["error"]!["reason"] ?? item["error"]!.ToString() })
            .ToList();
        return new IndexerResult { ItemsWithErrors = errors };
    }

    private static void EnsureSuccess(IElasticsearchResponse response)
    {
        if (!response.ApiCall.Success)
        {
            throw new IndexerException($"Ошибка запроса к Elasticsearch: {response.ApiCall.DebugInformation}", response.ApiCall.OriginalException);
        }
    }
}
