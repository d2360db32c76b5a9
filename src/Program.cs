/*
 * Runs a single indexer job chosen by the first command-line argument: a full reindex, a crawl or
 * a pipelined crawl. Main reads appsettings.json from the application folder, builds the
 * container, ties Ctrl+C to a cancellation token and hands the job to RunAsync, which resolves the
 * matching service. The exit code is 2 for a missing or unknown job, 0 when the job ends or is
 * stopped, and 1 when it fails.
 */
using System.Text;
using Briraria.Platform.GraphQL.Services.Services;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler;
using Briraria.Platform.Search.Indexer.Services.Components.Indexer;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Search.Indexer.Services.Components.MetadataTypeBuilder;
using Briraria.Platform.Search.Indexer.Services.Crawler;
using Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;
using Briraria.Platform.Search.Indexer.Services.Crawler.TextExtractors;
using Briraria.Platform.Settings.Search.Indexer;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Briraria.Platform.Search.Indexer.Services;

/// <summary>
/// Starts one job of the indexer: pipeline, crawl or reindex; Ctrl+C stops it.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var job = args.FirstOrDefault();
        // Only these exact lower-case names pass; with no arguments job is null and fails too.
        if (job is not ("pipeline" or "crawl" or "reindex"))
        {
            Console.Error.WriteLine("Usage: Briraria.Platform.Search.Indexer pipeline|crawl|reindex");
            return 2;
        }

        // TextBlobTextExtractor falls back to windows-1251.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json")
            .Build();

        await using var services = BuildServiceProvider(configuration);
        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("Indexer");
        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel keeps the process alive after Ctrl+C, so the job sees the token,
            // unwinds, and Main still logs and returns an exit code.
            e.Cancel = true;
            cancellation.Cancel();
        };

        try
        {
            await RunAsync(services, job, configuration["UserId"], cancellation.Token);
            logger.LogInformation("Job {Job} finished", job);
            return 0;
        }
        catch (Exception exception) when (cancellation.IsCancellationRequested)
        {
            logger.LogInformation("Job {Job} stopped: {Reason}", job, exception.Message);
            return 0;
        }
        catch (Exception exception)
        {
            logger.LogCritical(exception, "Job {Job} failed", job);
            return 1;
        }
    }

    public static Task RunAsync(IServiceProvider services, string job, string userId, CancellationToken cancellationToken)
    {
        if (job == "reindex")
        {
            return services.GetRequiredService<IReindexManager>().FullReindexAsync(cancellationToken);
        }

        // Both crawler types are singletons, so UserId is set on the shared instance just before
        // IndexAsync starts; a missing UserId setting leaves it null.
        ICrawlerService crawler = job == "pipeline"
            ? services.GetRequiredService<CrawlerPipelineService>()
            : services.GetRequiredService<CrawlerService>();
        crawler.UserId = userId;
        return crawler.IndexAsync(cancellationToken);
    }

    public static ServiceProvider BuildServiceProvider(IConfiguration configuration)
    {
        // A missing CrawlerCfg section yields a default instance; defaults are filled and Validate
        // runs before any service is registered, and this one object is then shared as a
        // singleton.
        var crawlerCfg = (configuration.GetSection(nameof(CrawlerCfg)).Get<CrawlerCfg>() ?? new CrawlerCfg()).WithDefaultValues();
        crawlerCfg.Validate();

        var services = new ServiceCollection();
        services.AddLogging(logging => logging
            .AddConfiguration(configuration.GetSection("Logging"))
            .AddSimpleConsole(options => options.SingleLine = true));
        services.AddSingleton(crawlerCfg);

        // Storage (stand-in) and queues.
        services.AddDbContext<StorageDbContext>(options => options.UseNpgsql(configuration.GetConnectionString("Storage")));
        // Asking for the base DbContext gives the same scoped StorageDbContext instance as asking
        // for StorageDbContext within that scope.
        services.AddScoped<DbContext>(provider => provider.GetRequiredService<StorageDbContext>());
        // The factory is scoped so each mutation context carries its scope's StorageDbContext,
        // which lets the singleton HandleStreamAccessor read files without holding a context
        // itself.
        services.AddScoped<IMiddlewareContextFactory, MiddlewareContextFactory>();
        services.AddSingleton<IHandleStreamAccessor, HandleStreamAccessor>();
        services.AddSingleton(typeof(TimeLogger<>));
        services.AddSingleton(NpgsqlDataSource.Create(configuration.GetConnectionString("Queue")));
        services.AddScoped<IDataConnectorService, DataConnectorService>();
        services.AddScoped<IEventQueueService, EventQueueService>();
        services.AddScoped<ICrawlerDataContext, CrawlerDataContext>();

        // Both services are built here, while the container is assembled, from the MetadataFile
        // path under the application folder and the Elasticsearch:Url setting; a missing
        // MetadataFile setting makes Path.Combine throw.
        services.AddSingleton<ISourceMetadataService>(new SourceMetadataService(Path.Combine(AppContext.BaseDirectory, configuration["MetadataFile"])));
        services.AddSingleton<IMetadataTypeBuilder, MetadataTypeBuilder>();
        services.AddSingleton<IIndexerService>(new IndexerService(configuration["Elasticsearch:Url"]));
        services.AddSingleton<ICrawlerRestrictiveService, CrawlerRestrictiveService>();

        // Files: the extractor is chosen by the file's content type.
        services.AddScoped<IIndexerBlobProvider, IndexerBlobProvider>();
        // Keys are compared to Handle.ContentType by ordinal string equality, so other casing or
        // added parameters find no extractor; transient means each lookup creates a new one.
        services.AddKeyedTransient<IBlobTextExtractor, TextBlobTextExtractor>("text/plain");
        services.AddKeyedTransient<IBlobTextExtractor, ExcelBlobTextExtractor>("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        services.AddKeyedTransient<IBlobTextExtractor, PdfBlobTextExtractor>("application/pdf");

        // The jobs and their steps.
        services.AddScoped<DeadLetterHelperService>();
        services.AddScoped<IGetDataBlockService, GetDataBlockService>();
        services.AddScoped<ISendToElasticBlockService, SendToElasticBlockService>();
        services.AddScoped<IDlqProcessService, DlqProcessService>();
        services.AddSingleton<CrawlerPipelineService>();
        services.AddSingleton<CrawlerService>();
        services.AddSingleton<IReindexManager, ReindexManager>();

        return services.BuildServiceProvider();
    }
}
