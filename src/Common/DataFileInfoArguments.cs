using Briraria.Platform.Storage;

namespace Briraria.Platform.Search.Indexer.Services.Common;

public class DataFileInfoArguments
{
    public Handle Handle { get; set; }
    public string UserId { get; set; }

    /// <summary>
    /// 0 means the limit of the crawler settings.
    /// </summary>
    public long MaxFileSizeInBytes { get; set; }
}
