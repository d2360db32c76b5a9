using System.Collections.Generic;
using Briraria.Platform.Settings.Search.Indexer;

namespace Briraria.Platform.Search.Indexer.Services.Crawler;

/// <summary>
/// Fills unset crawler settings with defaults; zero means unset for numeric values and null means
/// unset for MaxDlqEventsCount.
/// </summary>
public static class CrawlerCfgExtensions
{
    /// <summary>
    /// Общее максимальное количество обрабатываемых объектов по-умолчанию
    /// </summary>
    private const long MaxItemsGetCountDefault = 1000;
    /// <summary>
    /// Maximum number of objects per batch sent to Elasticsearch by default.
    /// </summary>
    private const long BatchSizeDefault = 100;
    /// <summary>
    /// Количество объектов, для получения пачки событий по-умолчанию
    /// </summary>
    private const long MaxBufferSizeDefault = 3000;
    /// <summary>
    /// Количество параллельных задач по-умолчанию
    /// </summary>
    private const long MaxDegreeOfParallelismDefault = 10;
    /// <summary>
    /// Время ожидания на случай, если вдруг в очереди не менялось ничего и сборщик таска выполнился впустую
    /// </summary>
    private const long TaskDelayDefault = 1000;
    /// <summary>
    /// Максимально дефолтный размер длины кода получения пачки событий из очереди в Postgres
    /// </summary>
    private const long MaxQueryLengthDefault = 524288000;
    /// <summary>
    /// Количество событий в очереди DLQ по-умолчанию
    /// </summary>
    private const long MaxDlqEventsCountDefault = 3_000;
    /// <summary>
    /// Максимальный размер файла для индексации по-умолчанию
    /// </summary>
    private const long MaxFileSizeInBytesDefault = 10_485_760; // 10MB

    /// <summary>
    /// The queues that always get pipeline settings; the pipeline service looks these names up
    /// directly, so each one must stay present in the resulting dictionary.
    /// </summary>
    private static readonly string[] QueueEvents =
    {
        nameof(Components.Crawler.Events.ReindexEvent),
        nameof(Components.Crawler.Events.UpdateEvent)
    };

    /// <summary>
    /// Получить объект с заполеннными по-умолчанию значениями для конфигурации краулера поиска
    /// </summary>
    /// <param name="original">Оригинальный объект конфигурации, полученный из внешних источников</param>
    /// <returns>Конфигурация с предустановленными значениями по-умолчанию</returns>
    public static CrawlerCfg WithDefaultValues(this CrawlerCfg original)
    {
        // A new dictionary is built so the original configuration object is never modified.
        var pipelineSettings = new Dictionary<string, CrawlerPipelineSettings>();
        foreach (var queueEvent in QueueEvents)
        {
            // A queue missing from configuration, or a null PipelineSettings, falls back entirely
            // to defaults instead of leaving the key absent.
            if (original.PipelineSettings != null && original.PipelineSettings.TryGetValue(queueEvent, out var settings))
            {
                // Each field is defaulted on its own, so a partial section such as only BatchSize
                // = 50 keeps 50 and takes 3000 for MaxBufferSize.
                pipelineSettings[queueEvent] = new CrawlerPipelineSettings
                         {
                               MaxItemsGetCount = settings.MaxItemsGetCount == 0 ? MaxItemsGetCountDefault : settings.MaxItemsGetCount,
                               BatchSize = settings.BatchSize == 0 ? BatchSizeDefault : settings.BatchSize,
                               MaxBufferSize = settings.MaxBufferSize == 0 ? MaxBufferSizeDefault : settings.MaxBufferSize,
                               MaxParallelTasksGetData = settings.MaxParallelTasksGetData == 0 ? MaxDegreeOfParallelismDefault : settings.MaxParallelTasksGetData,
                               MaxParallelTasksSendToElastic = settings.MaxParallelTasksSendToElastic == 0 ? MaxDegreeOfParallelismDefault : settings.MaxParallelTasksSendToElastic,
                               TaskDelayDefault = settings.TaskDelayDefault == 0 ? TaskDelayDefault : settings.TaskDelayDefault,
                          };
            }
            else
            {
                // Keys in the configured PipelineSettings that are not in QueueEvents are dropped.
                pipelineSettings[queueEvent] = CreateDefaultPipelineSettings();
            }
        }

        // Thread counts default to 1 rather than to a shared constant. RetryReceivePeriod and
        // MaxRetryReceiveCount are copied unchanged, so zero stays zero for them.
        return new CrawlerCfg
               {
                   IndexThreadsCount = original.IndexThreadsCount == 0 ? 1 : original.IndexThreadsCount,
                   ReindexThreadsCount = original.ReindexThreadsCount == 0 ? 1 : original.ReindexThreadsCount,
                   MaxItemsGetCount = original.MaxItemsGetCount == 0 ? MaxItemsGetCountDefault : original.MaxItemsGetCount,
                   MaxFileSizeInBytes = original.MaxFileSizeInBytes == 0 ? MaxFileSizeInBytesDefault : original.MaxFileSizeInBytes,
                   RetryReceivePeriod = original.RetryReceivePeriod,
                   MaxRetryReceiveCount = original.MaxRetryReceiveCount,
                   MaxQueryLength = original.MaxQueryLength == 0 ? MaxQueryLengthDefault : original.MaxQueryLength,
                   PipelineSettings = pipelineSettings,
                   ContinueIndexerOnDlqOverflow = original.ContinueIndexerOnDlqOverflow,
                   MaxDlqEventsCount = original.MaxDlqEventsCount ?? MaxDlqEventsCountDefault,
               };
    }

    private static CrawlerPipelineSettings CreateDefaultPipelineSettings() =>
        new CrawlerPipelineSettings
        {
            MaxItemsGetCount = MaxItemsGetCountDefault,
            BatchSize = BatchSizeDefault,
            MaxBufferSize = MaxBufferSizeDefault,
            MaxParallelTasksGetData = MaxDegreeOfParallelismDefault,
            MaxParallelTasksSendToElastic = MaxDegreeOfParallelismDefault,
            TaskDelayDefault = TaskDelayDefault,
        };
}
