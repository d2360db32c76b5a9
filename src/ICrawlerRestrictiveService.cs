/*
 * Declares an async, cancellable step that turns a given crawler configuration into a restricted
 * CrawlerCfg.
 */
using System.Threading.Tasks;
using Briraria.Platform.Settings.Search.Indexer;

namespace Briraria.Platform.Search.Indexer.Services.Crawler;

public interface ICrawlerRestrictiveService
{
    Task<CrawlerCfg> RestrictAsync(CrawlerCfg originalCfg, CancellationToken cancellationToken);
}
