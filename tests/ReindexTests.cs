/*
 * Exercises the reindex command end to end against a shared indexer environment, plus the key
 * filter builder on an in-memory list. Each test first resets the environment and seeds five text
 * documents and three orders. It then runs "reindex" and inspects the ReindexEvent queue, the
 * crawler_state and crawler_last_indexed tables and the search index. Reindex should walk each
 * root entity page by page in key order, queue one event per record, empty the dead letters and
 * rebuild the index. A later "crawl" consumes those events. The saved state decides whether a run
 * starts over or resumes after the saved key.
 */
using System.Dynamic;
using System.Linq.Expressions;
using System.Text;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Search.Indexer.Services.Crawler;
using Briraria.Platform.Search.Indexer.Services.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Briraria.Platform.Search.Indexer.Tests;

[Collection("Indexer")]
public class ReindexTests
{
    /// <summary>
    /// Tests in the "Indexer" collection share this environment, so the reset in the constructor
    /// must run before every test.
    /// </summary>
    private readonly IndexerEnvironment _environment;

    public ReindexTests(IndexerEnvironment environment)
    {
        _environment = environment;
        // Constructors cannot await, so the reset is waited on synchronously; rows left by an
        // earlier test would otherwise change the queued keys.
        _environment.ResetAsync().GetAwaiter().GetResult();
        for (var id = 1; id <= 5; id++)
        {
            // Documents get ids 1 to 5, so with a page size of 2 the pages are {1,2}, {3,4} and
            // {5}.
            _environment.AddDocument(id, $"{id}.txt", "text/plain", Encoding.UTF8.GetBytes("текст " + id));
        }

        _environment.AddOrder(10);
        _environment.AddOrder(11);
        _environment.AddOrder(12);
    }

    /// <summary>
    /// Returns the Id of each queued event for one entity as compact JSON, such as {"Id":3}, in
    /// queue order, because the assertions compare ordered lists.
    /// </summary>
    private List<string> QueuedIds(string entity) =>
        _environment.Queue("ReindexEvent").Where(e => (string)e["ContextFieldName"] == entity).Select(e => e["Id"]!.ToJsonString()).ToList();

    /// <summary>
    /// Builds the expected keys in the same compact JSON, so Keys(1, 2) gives {"Id":1} and
    /// {"Id":2}.
    /// </summary>
    private static List<string> Keys(params int[] ids) => ids.Select(id => $"{{\"Id\":{id}}}").ToList();

    [Fact]
    public async Task Reindex_QueuesEveryRecordPageByPage_ThenCrawlIndexesThem()
    {
        _environment.Enqueue("DeadLetterEvent", "{\"Id\": 1, \"TypeId\": 1, \"ContextFieldName\": \"Documents\"}");
        await _environment.PutDocumentAsync("document", "old");

        // A page size of 2 forces several pages per entity, so the test checks that paging neither
        // skips nor repeats records.
        await using var services = _environment.Build(("CrawlerCfg:MaxItemsGetCount", "2"));
        await IndexerEnvironment.RunAsync(services, "reindex");

        Assert.Empty(_environment.Queue("DeadLetterEvent"));
        Assert.True(await _environment.HasIndexAsync("document"));
        Assert.Null(await _environment.GetDocumentAsync("document", "old"));
        Assert.Equal(Keys(1, 2, 3, 4, 5), QueuedIds("Documents"));
        Assert.Equal(Keys(10, 11, 12), QueuedIds("Orders"));
        // Order events must carry type id 2 and document events type id 1.
        Assert.All(_environment.Queue("ReindexEvent"), e => Assert.Equal((string)e["ContextFieldName"] == "Orders" ? 2 : 1, (int)e["TypeId"]!));
        Assert.Equal(["Idle"], _environment.Column("SELECT state FROM crawler_state"));
        // After a finished run the state is back to Idle, and the saved key per type id is the
        // last record: 5 for documents and 12 for orders.
        Assert.Equal(["{\"Id\": 5}", "{\"Id\": 12}"], _environment.Column("SELECT last_id::text FROM crawler_last_indexed ORDER BY type_id"));

        // The crawl run drains the ReindexEvent queue and writes each record into its index.
        await IndexerEnvironment.RunAsync(services, "crawl");
        Assert.Empty(_environment.Queue("ReindexEvent"));
        Assert.Equal(IndexerEnvironment.Base64("текст 5"), (string)(await _environment.GetDocumentAsync("document", "5"))!["content"]!["File"]!["ContentBase64"]);
        Assert.NotNull(await _environment.GetDocumentAsync("order", "12"));
    }

    [Fact]
    public async Task Reindex_StartsAfreshOrResumesByTheSavedState()
    {
        // A run stopped part way: Canceling, documents saved up to key 2, orders not saved yet.
        await _environment.PutDocumentAsync("document", "kept");
        // Canceling, with key 2 saved, means reindex resumes documents after key 2 and keeps the
        // existing index, as the asserts below check.
        _environment.Execute("INSERT INTO crawler_state VALUES (1, 'Canceling')");
        _environment.Execute("INSERT INTO crawler_last_indexed VALUES (1, '{\"Id\": 2}')");
        await using var services = _environment.Build(("CrawlerCfg:MaxItemsGetCount", "2"));
        await IndexerEnvironment.RunAsync(services, "reindex");

        Assert.Equal(Keys(3, 4, 5), QueuedIds("Documents"));
        Assert.Equal(Keys(10, 11, 12), QueuedIds("Orders"));
        Assert.NotNull(await _environment.GetDocumentAsync("document", "kept"));

        // Idle starts afresh whatever keys are saved.
        _environment.Execute("TRUNCATE event_queue");
        // Calls the manager directly with the root entities from metadata; the state is Idle after
        // the previous run, so reindexing starts again from the first key.
        var manager = services.GetRequiredService<IReindexManager>();
        var entities = (await services.GetRequiredService<ISourceMetadataService>().GetMetadataAsync(CancellationToken.None)).Entities.Where(e => e.IsRoot).ToArray();
        await manager.ReindexAsync(entities, CancellationToken.None);
        Assert.Equal(Keys(1, 2, 3, 4, 5), QueuedIds("Documents"));

        // A state value the manager does not recognise must make it throw rather than guess.
        _environment.Execute("UPDATE crawler_state SET state = '99'");
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.ReindexAsync(entities, CancellationToken.None));
    }

    [Fact]
    public async Task Reindex_PagesInTheOrderOfTheWholeKey_AndResumesAPageThatWasNotQueued()
    {
        // Order lines as a root entity keyed by order, product and quantity: a later line may be
        // smaller in a later field, and the first one has no product.
        var metadataFile = Path.Combine(Path.GetTempPath(), "indexer-tests-lines.json");
        // Writes metadata for a root entity whose key has three fields, so paging must order by
        // OrderId, then Product, then Quantity.
        File.WriteAllText(metadataFile, """
            { "Entities": [ { "Name": "OrderLine", "NameInSource": "OrderLines", "TypeId": 3, "IsRoot": true, "Properties": [
                { "Name": "OrderId", "Type": "Long", "IsPrimaryKey": true },
                { "Name": "Product", "Type": "Default", "IsPrimaryKey": true },
                { "Name": "Quantity", "Type": "Long", "IsPrimaryKey": true } ] } ] }
            """);
        _environment.AddOrder(20, (200, "", 2));
        _environment.AddOrder(21, (201, "B", 5), (202, "C", 0));
        _environment.AddOrder(22, (203, "A", 1));
        _environment.Execute("UPDATE orderlines SET product = NULL WHERE id = 200");
        // A page size of 1 makes every line its own page, so a key is saved after each one.
        await using var services = _environment.Build(("MetadataFile", metadataFile), ("CrawlerCfg:MaxItemsGetCount", "1"));

        // A page that can't be queued fails the run, and its key is not saved.
        _environment.Execute("ALTER TABLE event_queue ADD CONSTRAINT no_reindex CHECK (queue <> 'ReindexEvent')");
        // The check constraint makes queueing fail, so the run throws, the state stays Canceling
        // and the saved key stays JSON null, which means the next run resumes from the start.
        await Assert.ThrowsAsync<Exception>(() => IndexerEnvironment.RunAsync(services, "reindex"));
        _environment.Execute("ALTER TABLE event_queue DROP CONSTRAINT no_reindex");
        Assert.Equal(["Canceling"], _environment.Column("SELECT state FROM crawler_state"));
        Assert.Equal(["null"], _environment.Column("SELECT last_id::text FROM crawler_last_indexed"));

        // The expected order follows the whole key: (21, "C", 0) comes after (21, "B", 5) even
        // though 0 < 5, and the NULL product sorts first.
        await IndexerEnvironment.RunAsync(services, "reindex");
        Assert.Equal(
            ["{\"OrderId\":20,\"Product\":null,\"Quantity\":2}", "{\"OrderId\":21,\"Product\":\"B\",\"Quantity\":5}",
             "{\"OrderId\":21,\"Product\":\"C\",\"Quantity\":0}", "{\"OrderId\":22,\"Product\":\"A\",\"Quantity\":1}"],
            QueuedIds("OrderLines"));
    }

    /// <summary>
    /// Row offers a single key, Id, and a composite key, Code plus Version, for the filter builder.
    /// </summary>
    public class Row
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public long? Version { get; set; }
    }

    [Fact]
    public void GetWhereIdExpression_TakesEveryFormOfId()
    {
        // Version is i % 3, so row 1 is C1/1, row 2 is C2/2 and row 3 is C3/0.
        var rows = Enumerable.Range(1, 12).Select(i => new Row { Id = i, Code = "C" + i, Version = i % 3 }).ToList();
        var parameter = typeof(Row).GetExpressionParameter();

        List<Row> Find(object[] ids, string[] keyNames, out string[] stringIds)
        {
            var keys = keyNames.Select(name => new SourceMetadata.Property { Name = name, IsPrimaryKey = true }).ToArray();
            // Returns the filter expression and the string form of each requested id.
            var (expression, strings) = ExpressionHelper.GetWhereIdExpression(typeof(Row), ids, keys, parameter, null);
            stringIds = strings;
            var found = rows.Where(Expression.Lambda<Func<Row, bool>>(expression, parameter).Compile()).ToList();
            // Every string id produced must also be the string id of some found row.
            Assert.Subset(strings.ToHashSet(), found.Select(r => CrawlerHelper.GetStringId(r, keys)).ToHashSet());
            return found;
        }

        dynamic expando = new ExpandoObject();
        expando.Id = 6;
        // The same kind of key in six forms: long, string, JObject, JsonElement, ExpandoObject and
        // anonymous object.
        var ids = new object[] { 2L, "3", JObject.Parse("{\"Id\": 4}"), System.Text.Json.JsonDocument.Parse("{\"Id\": 5}").RootElement, expando, new { Id = 7 } };
        Assert.Equal([2L, 3, 4, 5, 6, 7], Find(ids, ["Id"], out var single).Select(r => r.Id));
        Assert.Equal(["2", "3", "4", "5", "6", "7"], single);

        var composite = new object[] { JObject.Parse("{\"Code\": \"C1\", \"Version\": 1}"), new { Code = "C2", Version = 2L }, new { Code = "C3", Version = 1L } };
        // C3 with version 1 matches no row, since row 3 has version 0, so only rows 1 and 2 come
        // back, while the string ids still list all three, joined by a semicolon.
        Assert.Equal([1L, 2], Find(composite, ["Code", "Version"], out var joined).Select(r => r.Id));
        Assert.Equal(["C1;1", "C2;2", "C3;1"], joined);
        // An empty id list matches no rows.
        Assert.Empty(Find([], ["Id"], out _));
    }
}
