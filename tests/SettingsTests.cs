/*
 * Checks how CrawlerCfg is bound at startup. Start layers the test settings over the minimal
 * required connection strings, Elasticsearch URL and metadata file, builds the real service
 * provider and resolves CrawlerCfg. The test asserts the defaults for unset values, that an
 * unknown pipeline key is dropped, and that a negative thread count fails with
 * ArgumentOutOfRangeException naming the setting.
 */
using Briraria.Platform.Search.Indexer.Services;
using Briraria.Platform.Settings.Search.Indexer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Search.Indexer.Tests;

public class SettingsTests
{
    private static CrawlerCfg Start(params (string Key, string Value)[] settings)
    {
        var values = new Dictionary<string, string>
        {
            ["ConnectionStrings:Storage"] = "Host=localhost",
            ["ConnectionStrings:Queue"] = "Host=localhost",
            ["Elasticsearch:Url"] = "http://localhost:9200",
            ["MetadataFile"] = "metadata.json"
        };
        foreach (var (key, value) in settings)
        {
            // Later settings override the base values under the same key.
            values[key] = value;
        }

        // The out-of-range exception checked below surfaces inside this build or the resolve that
        // follows.
        using var services = Program.BuildServiceProvider(new ConfigurationBuilder().AddInMemoryCollection(values).Build());
        return services.GetRequiredService<CrawlerCfg>();
    }

    [Fact]
    public void Settings_AreBoundDefaultedAndValidatedAtStart()
    {
        var cfg = Start(("CrawlerCfg:PipelineSettings:UpdateEvent:BatchSize", "50"), ("CrawlerCfg:PipelineSettings:Other:BatchSize", "7"));

        // Overriding only BatchSize leaves MaxBufferSize at its default of 3000, and ReindexEvent
        // keeps its own default batch size of 100.
        Assert.Equal((50L, 3000L), (cfg.PipelineSettings["UpdateEvent"].BatchSize, cfg.PipelineSettings["UpdateEvent"].MaxBufferSize));
        Assert.Equal(100, cfg.PipelineSettings["ReindexEvent"].BatchSize);
        Assert.False(cfg.PipelineSettings.ContainsKey("Other"));
        Assert.Equal((1000L, 1L, 3000L, 10_485_760L), (cfg.MaxItemsGetCount, cfg.IndexThreadsCount, cfg.MaxDlqEventsCount!.Value, cfg.MaxFileSizeInBytes));
        Assert.Equal("IndexThreadsCount", Assert.Throws<ArgumentOutOfRangeException>(() => Start(("CrawlerCfg:IndexThreadsCount", "-1"))).ParamName);
    }
}
