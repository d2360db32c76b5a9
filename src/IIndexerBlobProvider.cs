using System.Threading.Tasks;
using Briraria.Platform.Search.Indexer.Services.Common;

namespace Briraria.Platform.Search.Indexer.Services.Crawler;

/// <summary>
/// Resolves a file referenced by url into the information needed to process it.
/// </summary>
public interface IIndexerBlobProvider
{
    /// <summary>
    /// Obtiene información para procesar un archivo referenciado por url
    /// </summary>
    /// <param name="arguments"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<DataFileInfo> GetDataFileInfoAsync(
        DataFileInfoArguments arguments,
        CancellationToken cancellationToken);
}
