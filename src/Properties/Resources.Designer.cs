using System.Globalization;
using System.Resources;

namespace Briraria.Platform.Search.Indexer.Services.Properties;

/// <summary>
/// Strongly typed access to Resources.resx.
/// </summary>
internal static class Resources
{
    private static readonly ResourceManager ResourceManager =
        new("Briraria.Platform.Search.Indexer.Services.Properties.Resources", typeof(Resources).Assembly);

    internal static CultureInfo Culture { get; set; }

    /// <summary>
    /// Format: {0} the count in the dead-letter queue, {1} the limit.
    /// </summary>
    internal static string DeadLetterQueueOverflowError => ResourceManager.GetString(nameof(DeadLetterQueueOverflowError), Culture);
}
