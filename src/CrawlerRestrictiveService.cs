/*
 * Returns the given crawler configuration unchanged as an already completed task, so every setting
 * stays as it was.
 */
using System.Threading;
using System.Threading.Tasks;
using Briraria.Platform.Settings.Search.Indexer;

namespace Briraria.Platform.Search.Indexer.Services.Crawler;

public class CrawlerRestrictiveService : ICrawlerRestrictiveService
{
    public Task<CrawlerCfg> RestrictAsync(CrawlerCfg originalCfg, CancellationToken cancellationToken) =>
        Task.FromResult(originalCfg);
}
