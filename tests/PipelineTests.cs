/*
 * Tests for the pipeline job and its parts: the dead-letter retry service, the data block service
 * that batches files, the buffer that releases acknowledgements in order, and the dead-letter
 * helper. The integration tests seed the shared database and index, build the program's services
 * with chosen settings, run a job or a scoped service, then check index documents and the queue
 * table; the last two tests use the classes directly. Each instance resets the environment in its
 * constructor, so tests do not see one another's rows.
 */
using System.Text;
using Briraria.Platform.GraphQL.Services.Services;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Briraria.Platform.Search.Indexer.Tests;

[Collection("Indexer")]
public class PipelineTests
{
    private const string FileSizeLimit = "CrawlerCfg:MaxFileSizeInBytes";
    private readonly IndexerEnvironment _environment;

    public PipelineTests(IndexerEnvironment environment)
    {
        _environment = environment;
        _environment.ResetAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public async Task Pipeline_IndexesRecords_DeletesGoneOnes_AndParksFailures()
    {
        _environment.AddDocument(1, "a.txt", "text/plain", Encoding.UTF8.GetBytes("Привет"));
        _environment.AddDocument(2, "missing.txt", "text/plain", null);
        // An application/octet-stream file, parked as a final dead letter rather than retried.
        _environment.AddDocument(3, "c.bin", "application/octet-stream", [1, 2]);
        // 200 bytes exceeds the limit of 100 set below, so this one too is parked for good.
        _environment.AddDocument(4, "big.txt", "text/plain", new byte[200]);
        _environment.AddOrder(10, (100, "Стол", 2), (101, "Стул", 4));
        _environment.AddOrder(11);
        // A stale document with no row behind it; its update event must delete it from the index.
        await _environment.PutDocumentAsync("document", "99");
        foreach (var id in new[] { 1, 2, 3, 4, 99 })
        {
            _environment.Enqueue("UpdateEvent", $"{{\"Id\": {id}, \"TypeId\": 1, \"ContextFieldName\": \"Documents\"}}");
        }

        _environment.Enqueue("UpdateEvent", "{\"Id\": 10, \"TypeId\": 2, \"ContextFieldName\": \"Orders\"}");
        // A reindex event nests the id in an object, unlike the update events.
        _environment.Enqueue("ReindexEvent", "{\"Id\": {\"Id\": 11}, \"TypeId\": 2, \"ContextFieldName\": \"Orders\"}");

        await using var services = _environment.Build((FileSizeLimit, "100"));
        // The pipeline is stopped, as Ctrl+C would stop it, once no update or reindex event
        // remains; RunAsync's 60 seconds bound it otherwise.
        await IndexerEnvironment.RunAsync(services, "pipeline",
            () => _environment.Column("SELECT id FROM event_queue WHERE queue IN ('UpdateEvent', 'ReindexEvent')").Count == 0);

        var document = await _environment.GetDocumentAsync("document", "1");
        Assert.Equal(1, (long)document!["main"]!["Id"]!);
        Assert.Equal(IndexerEnvironment.Base64("Привет"), (string)document["content"]!["File"]!["ContentBase64"]);
        var order = await _environment.GetDocumentAsync("order", "10");
        Assert.Equal("Заказ N-10: Клиент 10", (string)order!["main"]!["Summary"]);
        // Index 1 is the second of the two lines, Стул with quantity 4.
        Assert.Equal("Стул", (string)order["lines"]!["Lines"]![1]!["Product"]);
        Assert.NotNull(await _environment.GetDocumentAsync("order", "11"));
        Assert.Null(await _environment.GetDocumentAsync("document", "99"));
        Assert.Null(await _environment.GetDocumentAsync("document", "3"));
        Assert.Null(await _environment.GetDocumentAsync("document", "4"));

        // Only the missing file goes to DeadLetterEvent for a retry, received once so far.
        var deadLetter = Assert.Single(_environment.Queue("DeadLetterEvent"));
        Assert.Equal(2, (int)deadLetter["Id"]!);
        Assert.Equal(1, (int)deadLetter["ReceiveCount"]!);
        Assert.Equal([3, 4], _environment.Queue("FinalDeadLetter").Select(e => (int)e["Id"]!).Order());
    }

    [Fact]
    public async Task DeadLetterLoop_RetriesFailures_AndStopsTheProgramOnOverflow()
    {
        _environment.AddDocument(2, "missing.txt", "text/plain", null);
        _environment.Enqueue("DeadLetterEvent", "{\"Id\": 2, \"TypeId\": 1, \"ContextFieldName\": \"Documents\", \"ReceiveCount\": 1}");

        // With RetryReceivePeriod at 0 the service retries the waiting dead letter now; its file
        // is still missing, so it stays with ReceiveCount raised from 1 to 2.
        await using (var services = _environment.Build(("CrawlerCfg:RetryReceivePeriod", "0")))
        using (var scope = services.CreateScope())
        {
            Assert.Equal(1, await scope.ServiceProvider.GetRequiredService<IDlqProcessService>().ExecuteAsync("tests", CancellationToken.None));
            Assert.Equal(2, (int)Assert.Single(_environment.Queue("DeadLetterEvent"))["ReceiveCount"]!);
        }

        _environment.Enqueue("DeadLetterEvent", "{\"Id\": 5, \"TypeId\": 1, \"ContextFieldName\": \"Documents\"}");
        // Two dead letters against a limit of 1, but ContinueIndexerOnDlqOverflow lets the service
        // return, giving 2.
        await using (var services = _environment.Build(("CrawlerCfg:MaxDlqEventsCount", "1"), ("CrawlerCfg:ContinueIndexerOnDlqOverflow", "true")))
        using (var scope = services.CreateScope())
        {
            Assert.Equal(2, await scope.ServiceProvider.GetRequiredService<IDlqProcessService>().ExecuteAsync("tests", CancellationToken.None));
        }

        _environment.Enqueue("DeadLetterEvent", "{\"Id\": 6, \"TypeId\": 1, \"ContextFieldName\": \"Documents\"}");
        // Same limit without that setting: the overflow surfaces from the pipeline job as an
        // IndexerException.
        await using (var services = _environment.Build(("CrawlerCfg:MaxDlqEventsCount", "1")))
        {
            var error = await Assert.ThrowsAsync<IndexerException>(() => IndexerEnvironment.RunAsync(services, "pipeline"));
            // The message is the resource text with 2 and the limit of 1 filled in.
            Assert.Equal(string.Format(Services.Properties.Resources.DeadLetterQueueOverflowError, 2, 1), error.Message);
        }

        // A failed pipeline stops the dead-letter loop too, without waiting out its delay.
        _environment.Execute("TRUNCATE event_queue");
        // A text id for an entity whose rows have numeric ids makes the pipeline fail.
        _environment.Enqueue("UpdateEvent", "{\"Id\": \"abc\", \"TypeId\": 1, \"ContextFieldName\": \"Documents\"}");
        await using (var services = _environment.Build())
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            await Assert.ThrowsAnyAsync<Exception>(() => IndexerEnvironment.RunAsync(services, "pipeline"));
            // 30 seconds is well under RunAsync's 60-second cap, so passing shows the failure
            // ended the run, not the cap.
            Assert.InRange(watch.Elapsed, TimeSpan.Zero, TimeSpan.FromSeconds(30));
        }
    }

    [Fact]
    public async Task GetData_SplitsABatchWhenFilesReachMaxQueryLength()
    {
        _environment.AddDocument(1, "a.txt", "text/plain", new byte[60]);
        _environment.AddDocument(2, "b.txt", "text/plain", new byte[50]);
        _environment.AddDocument(3, "c.txt", "text/plain", new byte[30]);
        _environment.AddDocument(4, "d.txt", "text/plain", []);
        var events = new[] { 1, 2, 3, 4 }.Select(id => new UpdateEvent { Id = (long)id, TypeId = 1, ContextFieldName = "Documents" }).ToList();

        // MaxQueryLength 100 bounds the summed file sizes of one context.
        await using var services = _environment.Build(("CrawlerCfg:MaxQueryLength", "100"));
        using var scope = services.CreateScope();
        // The first entity of the source metadata, taken as the entity for these Documents events.
        var entity = (await services.GetRequiredService<ISourceMetadataService>().GetMetadataAsync(CancellationToken.None)).Entities[0];
        var contexts = (await scope.ServiceProvider.GetRequiredService<IGetDataBlockService>()
            .ExecuteAsync(events, entity, "tests", CancellationToken.None)).ToList();

        // 60 + 50 reaches 100: the second file opens a new context, the third joins it. The empty
        // file is skipped without a dead letter; its event is acknowledged with the last context.
        Assert.Equal(2, contexts.Count);
        Assert.Equal([1L], contexts[0].Events.Select(e => (long)e.Id));
        Assert.Equal([2L, 3L, 4L], contexts[1].Events.Select(e => (long)e.Id));
        // Only files 2 and 3 become objects: 50 + 30 = 80 stays under 100, and the empty file adds
        // none.
        Assert.Equal(2, contexts[1].Objects.Count);
        Assert.All(contexts, c => Assert.Empty(c.DeadLetterEvents));
    }

    [Fact]
    public void EventsDataBuffer_ReleasesOnlyACommittedHead()
    {
        var buffer = new EventsDataBuffer<string>();
        // Each entry pairs a key with a delivery id.
        buffer.PutEvent(("a", 1L));
        buffer.PutEvent(("b", 2L));
        buffer.PutEvent(("c", 3L));

        // b is committed but a, ahead of it, is not, so nothing is released yet.
        Assert.Empty(buffer.Commit(["b"]).ToList());
        // Committing a frees the head and b behind it, in order.
        Assert.Equal([1L, 2L], buffer.Commit(["a"]).ToList());
        // Only the uncommitted c still waits for delivery.
        Assert.Equal([3L], buffer.PendingDeliveryIdentities);
        Assert.Equal([3L], buffer.Commit(["c"]).ToList());
        Assert.Equal(0, buffer.Length);
    }

    [Fact]
    public void DeadLetterHelper_CountsReceivesAndRejectsUnknownIds()
    {
        var helper = new DeadLetterHelperService(NullLogger<DeadLetterHelperService>.Instance,
            new TimeLogger<DeadLetterHelperService>(NullLogger<DeadLetterHelperService>.Instance));
        var events = new Dictionary<string, List<BaseQueueEvent>>
        {
            ["1"] = [new UpdateEvent { Id = 1L }],
            ["2"] = [new DeadLetterEvent(new UpdateEvent { Id = 2L }, "old", 3)]
        };
        var deadLetters = new List<DeadLetterEvent>();

        // For a plain event the count starts at 1, and the error is the prefix, a colon and the
        // exception's message.
        helper.AddDeadLetterEvent(deadLetters, events, "1", "Error", new Exception("boom"), null);
        // An event that was already a dead letter keeps its count and adds one, 3 to 4, and takes
        // the new text in place of old.
        helper.AddDeadLetterEvent(deadLetters, events, "2", "Error", null, "server said no");

        Assert.Equal((1, "Error: boom"), (deadLetters[0].ReceiveCount, deadLetters[0].Error));
        Assert.Equal((4, "Error: server said no"), (deadLetters[1].ReceiveCount, deadLetters[1].Error));
        // An id with no events behind it throws.
        Assert.Throws<InvalidOperationException>(() => helper.AddDeadLetterEvent(deadLetters, events, "3", "Error", null, null));
        var finals = new List<FinalDeadLetter>();
        helper.AddFinalDeadLetter(finals, events, "1", new FinalDeadLetterException("too big"));
        // A final dead letter records the exception's message as it is.
        Assert.Equal("too big", Assert.Single(finals).Error);
    }
}
