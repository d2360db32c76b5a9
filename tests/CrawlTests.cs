/*
 * Tests for the crawl job and for CrawlerHelper and the query extension it uses. The first test
 * seeds database rows, stale index documents and events in every queue, runs the job until it
 * ends, then reads the index and the queue table back; the others call static helpers directly.
 * The constructor empties the shared database and indices first, so each test starts from the same
 * state.
 */
using System.Linq.Expressions;
using System.Text;
using Briraria.Platform.Search.Indexer.Services.Common;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using Briraria.Platform.Search.Indexer.Services.Crawler;
using Briraria.Platform.Search.Indexer.Services.Extensions;
using Microsoft.Extensions.Logging.Abstractions;

namespace Briraria.Platform.Search.Indexer.Tests;

[Collection("Indexer")]
public class CrawlTests
{
    private readonly IndexerEnvironment _environment;

    public CrawlTests(IndexerEnvironment environment)
    {
        _environment = environment;
        // Blocks on the reset because a constructor cannot await; xUnit builds a new instance for
        // every test, so this runs before each one.
        _environment.ResetAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public async Task Crawl_DrainsTheQueues_AndEnds()
    {
        _environment.AddDocument(1, "a.txt", "text/plain", Encoding.UTF8.GetBytes("один"));
        _environment.AddDocument(2, "b.txt", "text/plain", Encoding.UTF8.GetBytes("два"));
        // No content means no storedfiles row, so fetching this document's file fails; document 4
        // shows the first failure of an update becoming a dead letter with ReceiveCount 1.
        _environment.AddDocument(3, "missing.txt", "text/plain", null);
        _environment.AddDocument(4, "gone.txt", "text/plain", null);
        _environment.AddOrder(10, (100, "Стол", 2));
        _environment.AddOrder(11);
        // Index documents with no database row behind them; after their events the test expects
        // both gone from the index.
        await _environment.PutDocumentAsync("document", "98");
        await _environment.PutDocumentAsync("order", "97");
        _environment.Enqueue("UpdateEvent", "{\"Id\": 1, \"TypeId\": 1, \"ContextFieldName\": \"Documents\"}");
        _environment.Enqueue("UpdateEvent", "{\"Id\": 4, \"TypeId\": 1, \"ContextFieldName\": \"Documents\"}");
        _environment.Enqueue("UpdateEvent", "{\"Id\": 98, \"TypeId\": 1, \"ContextFieldName\": \"Documents\"}");
        _environment.Enqueue("UpdateEvent", "{\"Id\": 10, \"TypeId\": 2, \"ContextFieldName\": \"Orders\"}");
        // Dead letters already received once or twice: document 2 has its file and leaves the
        // queue, while document 3 still fails and its count goes from 2 to 3.
        _environment.Enqueue("DeadLetterEvent", "{\"Id\": 2, \"TypeId\": 1, \"ContextFieldName\": \"Documents\", \"ReceiveCount\": 1}");
        _environment.Enqueue("DeadLetterEvent", "{\"Id\": 3, \"TypeId\": 1, \"ContextFieldName\": \"Documents\", \"ReceiveCount\": 2}");
        // The only order of its batch, and gone.
        _environment.Enqueue("DeadLetterEvent", "{\"Id\": 97, \"TypeId\": 2, \"ContextFieldName\": \"Orders\"}");
        _environment.Enqueue("ReindexEvent", "{\"Id\": {\"Id\": 11}, \"TypeId\": 2, \"ContextFieldName\": \"Orders\"}");

        await using var services = _environment.Build(("CrawlerCfg:IndexThreadsCount", "2"));
        // No done predicate, so the test waits until the crawl ends by itself, within the 60
        // seconds RunAsync allows.
        await IndexerEnvironment.RunAsync(services, "crawl");

        foreach (var (index, id) in new[] { ("document", "1"), ("document", "2"), ("order", "10"), ("order", "11") })
        {
            Assert.NotNull(await _environment.GetDocumentAsync(index, id));
        }

        Assert.Equal(IndexerEnvironment.Base64("два"), (string)(await _environment.GetDocumentAsync("document", "2"))!["content"]!["File"]!["ContentBase64"]);
        Assert.Equal("Заказ N-10: Клиент 10", (string)(await _environment.GetDocumentAsync("order", "10"))!["main"]!["Summary"]);
        Assert.Null(await _environment.GetDocumentAsync("document", "98"));
        Assert.Null(await _environment.GetDocumentAsync("order", "97"));
        // Every update and reindex event must be consumed, including those that failed and moved
        // to DeadLetterEvent.
        Assert.Empty(_environment.Column("SELECT id FROM event_queue WHERE queue IN ('UpdateEvent', 'ReindexEvent')"));
        var deadLetters = _environment.Queue("DeadLetterEvent").ToDictionary(e => (int)e["Id"]!);
        // Only the two documents whose files are missing stay; 2 and 97 succeeded on retry.
        Assert.Equal([3, 4], deadLetters.Keys.Order());
        Assert.Equal((1, "Error on GetDataFileInfoAsync"), ((int)deadLetters[4]["ReceiveCount"]!, (string)deadLetters[4]["Error"]));
        Assert.Equal(3, (int)deadLetters[3]["ReceiveCount"]!);
    }

    [Fact]
    public void SplitObjects_ClosesABatchWhenTheTotalReachesTheLimit()
    {
        var files = new Dictionary<object, DataFileInfo>
        {
            ["a"] = new() { SizeInBytes = 4 },
            ["b"] = new() { SizeInBytes = 6 },
            ["c"] = new() { SizeInBytes = 30 },
            ["d"] = new() { SizeInBytes = null }
        };

        var batches = CrawlerHelper.SplitObjects(["a", "b", "c", "d", "e"], files, 10);

        // 4 + 6 reaches 10; the oversized item stands alone; no size counts as 0.
        Assert.Equal([["a"], ["b"], ["c"], ["d", "e"]], batches.Select(b => b.Cast<string>().ToArray()));
        // SplitObjects writes the 0 it counts back into the entry that had no size.
        Assert.Equal(0, files["d"].SizeInBytes);
        // With no sizes known at all, every item counts as 0 and both land in one batch despite a
        // limit of 1.
        Assert.Single(CrawlerHelper.SplitObjects(["a", "b"], new Dictionary<object, DataFileInfo>(), 1));
    }

    [Fact]
    public void GetEventById_FindsByPosition_AndRejectsBadInput()
    {
        var events = new[] { new UpdateEvent { Id = 1L }, new UpdateEvent { Id = 2L } };

        // Ids and events are matched by position: "2" is the second id, so the second event comes
        // back.
        Assert.Same(events[1], CrawlerHelper.GetEventById(events, ["1", "2"], "2", NullLogger.Instance));
        // One id for two events gives null rather than a guess; a null event list does the same.
        Assert.Null(CrawlerHelper.GetEventById(events, ["1"], "1", NullLogger.Instance));
        Assert.Null(CrawlerHelper.GetEventById<UpdateEvent>(null, ["1"], "1", NullLogger.Instance));
        // An id absent from the list throws instead of returning null.
        Assert.Throws<InvalidOperationException>(() => CrawlerHelper.GetEventById(events, ["1", "2"], "3", NullLogger.Instance));
    }

    [Fact]
    public void ConvertBinaryAnyToUnary_RewritesAnyWithAPredicate()
    {
        var orders = new object[] { new[] { 1, 5 }, new[] { 2 }, Array.Empty<int>() }.AsQueryable();
        // Holds both forms: Any with a predicate, which must be rewritten, and plain Any, which
        // must be kept.
        var query = orders.Where(o => ((int[])o).Any(x => x > 1) && ((int[])o).Any());

        var converted = query.ConvertBinaryAnyToUnary();

        // The rewritten query keeps the source's provider type, so the same provider still runs
        // it.
        Assert.IsType(query.Provider.GetType(), converted.Provider);
        var text = converted.Expression.ToString();
        Assert.Contains(".Where(x => (x > 1)).Any()", text);
        Assert.DoesNotContain("Any(x =>", text);
        // Same results: {1, 5} and {2} each have an element above 1 and are not empty; the empty
        // array fails both.
        Assert.Equal(query.ToArray(), converted.ToArray());
    }
}
