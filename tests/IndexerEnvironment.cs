/*
 * Sets up and drives the outside parts the indexer tests need. The constructor recreates the test
 * database from the copied SQL scripts once, as xUnit makes a collection fixture once; tests then
 * reset its tables and the two indices themselves. Helpers seed rows, enqueue events and read
 * queues through short-lived Npgsql data sources, and reach the index through one shared
 * HttpClient. Build and RunAsync hand the program its own service setup and job runner, pointed at
 * these.
 */
using System.Text;
using System.Text.Json.Nodes;
using Briraria.Platform.Search.Indexer.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Briraria.Platform.Search.Indexer.Tests;

/// <summary>
/// A fresh PostgreSQL database with the queue, state and storage tables, and the Elasticsearch
/// stand-in that .ci/run starts. The tests of the "Indexer" collection share them one at a time.
/// </summary>
public sealed class IndexerEnvironment
{
    /// <summary>
    /// Connection without a database, used to drop and create the test database; an environment
    /// variable overrides the local default.
    /// </summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("INDEXER_TEST_POSTGRES")
                                            ?? "Host=localhost;Port=5432;Username=postgres;Password=postgres";

    private static readonly HttpClient Elasticsearch = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("INDEXER_TEST_ELASTICSEARCH") ?? "http://localhost:9200")
    };

    /// <summary>
    /// Everything else, the program included, works in this database.
    /// </summary>
    private readonly string _connectionString = Server + ";Database=indexer_tests";

    public IndexerEnvironment()
    {
        // Process-wide, so windows-1251 and other code pages work in the tests and in the program
        // they run.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using (var server = NpgsqlDataSource.Create(Server))
        {
            // WITH (FORCE) closes connections still open on a database left from an earlier run,
            // so the drop does not fail on them.
            server.CreateCommand("DROP DATABASE IF EXISTS indexer_tests WITH (FORCE)").ExecuteNonQuery();
            server.CreateCommand("CREATE DATABASE indexer_tests").ExecuteNonQuery();
        }

        // indexer.sql runs before storage.sql; both must be copied beside the test assembly.
        Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Sql", "indexer.sql")));
        Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "storage.sql")));
    }

    /// <summary>
    /// The program's own services, on the test database, with appsettings.json's settings but the
    /// given ones.
    /// </summary>
    public ServiceProvider Build(params (string Key, string Value)[] settings)
    {
        // Added after appsettings.json, so these values win over it; the caller's settings then
        // replace any of them with the same key.
        var values = new Dictionary<string, string>
        {
            ["ConnectionStrings:Storage"] = _connectionString,
            ["ConnectionStrings:Queue"] = _connectionString,
            ["Elasticsearch:Url"] = Elasticsearch.BaseAddress!.ToString(),
            ["Logging:LogLevel:Default"] = "Warning",
            ["CrawlerCfg:PipelineSettings:UpdateEvent:TaskDelayDefault"] = "100",
            ["CrawlerCfg:PipelineSettings:ReindexEvent:TaskDelayDefault"] = "100"
        };
        foreach (var (key, value) in settings)
        {
            values[key] = value;
        }

        return Program.BuildServiceProvider(new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json")
            .AddInMemoryCollection(values)
            .Build());
    }

    public async Task ResetAsync()
    {
        // Empties every table the tests fill; the schema stays.
        Execute("TRUNCATE event_queue, crawler_state, crawler_last_indexed, documents, storedfiles, orders, orderlines");
        // HttpClient does not throw on a 404, so an index that does not exist yet does not stop
        // the reset.
        await Elasticsearch.DeleteAsync("document");
        await Elasticsearch.DeleteAsync("order");
    }

    public void Execute(string sql, params object[] parameters)
    {
        // A new data source per call keeps no connection between helpers. Parameters have no
        // names, so they bind by order to $1, $2 and so on, and one value may fill several places.
        using var dataSource = NpgsqlDataSource.Create(_connectionString);
        using var command = dataSource.CreateCommand(sql);
        foreach (var parameter in parameters)
        {
            command.Parameters.Add(new NpgsqlParameter { Value = parameter });
        }

        command.ExecuteNonQuery();
    }

    public List<string> Column(string sql)
    {
        using var dataSource = NpgsqlDataSource.Create(_connectionString);
        using var reader = dataSource.CreateCommand(sql).ExecuteReader();
        var values = new List<string>();
        while (reader.Read())
        {
            // NULL comes back as null, any other value as its ToString text.
            values.Add(reader.IsDBNull(0) ? null : reader.GetValue(0).ToString());
        }

        return values;
    }

    /// <summary>
    /// The events of a queue, oldest first.
    /// </summary>
    public List<JsonNode> Queue(string queue) =>
        Column($"SELECT payload::text FROM event_queue WHERE queue = '{queue}' ORDER BY id").Select(p => JsonNode.Parse(p)).ToList();

    /// <summary>
    /// The payload is cast to jsonb, so text that is not JSON fails at insert.
    /// </summary>
    public void Enqueue(string queue, string payload) =>
        Execute("INSERT INTO event_queue (queue, payload) VALUES ($1, $2::jsonb)", queue, payload);

    public void AddDocument(long id, string fileName, string contentType, byte[] content)
    {
        // With null content no storedfiles row is written, so the document points at a file that
        // is not there.
        if (content != null)
        {
            Execute("INSERT INTO storedfiles (key, content) VALUES ($1, $2)", fileName, content);
        }

        // $3 fills two columns with the file name; the title is Документ followed by the id.
        Execute("INSERT INTO documents VALUES ($1, $2, $3, $3, $4)", id, "Документ " + id, fileName, contentType);
    }

    public void AddOrder(long id, params (long Id, string Product, long Quantity)[] lines)
    {
        // Order number N-{id} and customer Клиент {id}: for order 10 the tests expect the summary
        // Заказ N-10: Клиент 10.
        Execute("INSERT INTO orders VALUES ($1, $2, $3)", id, "N-" + id, "Клиент " + id);
        foreach (var line in lines)
        {
            Execute("INSERT INTO orderlines VALUES ($1, $2, $3, $4)", line.Id, id, line.Product, line.Quantity);
        }
    }

    /// <summary>
    /// Writes one document with source {"old":true} through a bulk request, standing for a stale
    /// entry the indexer must remove.
    /// </summary>
    public Task PutDocumentAsync(string index, string id) =>
        Elasticsearch.PostAsync("_bulk", new StringContent($"{{\"index\":{{\"_index\":\"{index}\",\"_id\":\"{id}\"}}}}\n{{\"old\":true}}\n"));

    /// <summary>
    /// The document's source, or null when there is none.
    /// </summary>
    public async Task<JsonNode> GetDocumentAsync(string index, string id)
    {
        // The id is escaped for the path; any failure status, such as 404 for a missing document
        // or index, gives null.
        var response = await Elasticsearch.GetAsync($"{index}/_doc/{Uri.EscapeDataString(id)}");
        return response.IsSuccessStatusCode ? JsonNode.Parse(await response.Content.ReadAsStringAsync())!["_source"] : null;
    }

    public async Task<bool> HasIndexAsync(string index) =>
        (await Elasticsearch.SendAsync(new HttpRequestMessage(HttpMethod.Head, index))).IsSuccessStatusCode;

    /// <summary>
    /// Runs a job as the program does until done holds (then as Ctrl+C does) or the job ends.
    /// </summary>
    public static async Task RunAsync(IServiceProvider services, string job, Func<bool> done = null)
    {
        // Caps every run at 60 seconds, with or without done.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // The job starts here; without done the method only waits for it to end or for the cap to
        // cancel it.
        var run = Program.RunAsync(services, job, "tests", cancellation.Token);
        if (done != null)
        {
            // Polls every 100 ms and leaves early if the job ended or failed by itself.
            while (!done() && !run.IsCompleted)
            {
                await Task.Delay(100);
            }

            await cancellation.CancelAsync();
        }

        // Awaited after cancelling, so an exception the job threw reaches the test.
        await run;
    }

    /// <summary>
    /// Matches ContentBase64, which holds text as UTF-8.
    /// </summary>
    public static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
}

/// <summary>
/// Binds the "Indexer" collection to one IndexerEnvironment; xUnit runs the tests of one collection
/// one after another, which the shared database and indices need.
/// </summary>
[CollectionDefinition("Indexer")]
public class IndexerCollection : ICollectionFixture<IndexerEnvironment>
{
}
