/*
 * Holds a shared upper bound of 10,000 for dead-letter queue event counts.
 */
namespace Briraria.Platform.Search.Indexer.Services.Crawler.Briraria.Platform.Settings.Search.Indexer;

public static class CrawlerCfgConstants
{
    public const long MaxDlqEventsCount = 10_000;
}
