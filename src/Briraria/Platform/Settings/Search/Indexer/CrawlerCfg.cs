using System;
using System.Collections.Generic;
namespace Briraria.Platform.Settings.Search.Indexer;

/// <summary>
/// Settings for the search crawler as read from configuration; zero and null values are replaced
/// with defaults by WithDefaultValues before the indexer uses them.
/// </summary>
public class CrawlerCfg
{
    /// <summary>
    /// Если в очереди DLQ будет больше элементов - остановить индексацию
    /// </summary>
    public long? MaxDlqEventsCount { get; init; }

    /// <summary>
    /// Продолжать индексацию при переполнении очереди DLQ
    /// </summary>
    public bool ContinueIndexerOnDlqOverflow { get; init; }

    /// <summary>
    /// Общее максимальное количество объектов, по которых будут обработаны очереди событий (применяется для обратной совместимости)
    /// </summary>
    /// <remarks>Если 0 - будет бесконечно крутить до тех пор пока события не пропадут</remarks>
    [Obsolete("Используйте PipelineSettings для получениня возможности настройки под каждый тип очереди")]
    public long MaxItemsGetCount { get; init; }
    /// <summary>
    /// Максимальный размер файла для индексации в байтах
    /// </summary>
    public long MaxFileSizeInBytes { get; init; }
    /// <summary>
    /// Общее количество потоков, используемое при переиндексации
    /// </summary>
    [Obsolete("Используйте PipelineSettings для получениня возможности настройки под каждый тип очереди")]
    public long ReindexThreadsCount { get; init; }
    /// <summary>
    /// Общее количество потоков, используемое при обновлении\добавлении новых документов
    /// </summary>
    [Obsolete("Используйте PipelineSettings для получениня возможности настройки под каждый тип очереди")]
    public long IndexThreadsCount { get; init; }
    /// <summary>
    /// Максимальное количество попыток получения событий из очереди
    /// </summary>
    public long MaxRetryReceiveCount { get; init; }
    /// <summary>
    /// Указывает на сколько времени вычитывающий поток сдвинет получение сообщений при получении ошибки
    /// </summary>
    public long RetryReceivePeriod { get; init; }
    /// <summary>
    /// Ограничение длины код получения пачки собятий из очереди в Postgres
    /// </summary>
    public long MaxQueryLength { get; init; }
    /// <summary>
    /// Настройки пайплайна получения данных
    /// </summary>
    public IReadOnlyDictionary<string, CrawlerPipelineSettings> PipelineSettings { get; init; }
    
     /// <summary>
     /// Валидация объекта
     /// </summary>
     public void Validate()
     {
         //Проверяем на выход за пределы
         foreach (var validateKv in new[]
                  {
                      ("MaxItemsGetCount", MaxItemsGetCount),
                      ("ReindexThreadsCount", ReindexThreadsCount),
                      ("IndexThreadsCount", IndexThreadsCount),
                  })
         {
             // Zero counts as out of range here, so Validate must run on the result of
             // WithDefaultValues, where zeros have already become defaults, not on raw
             // configuration.
             if (validateKv.Item2 <= 0)
             {
                 // The exception's parameter name is the setting name, so the failing key appears
                 // in the error.
                 throw new ArgumentOutOfRangeException(validateKv.Item1);
             }
         }
     }
}

/// <summary>
/// Per-queue pipeline settings, keyed by event type name in CrawlerCfg.PipelineSettings; a field
/// left at zero is replaced with its default when defaults are applied.
/// </summary>
public class CrawlerPipelineSettings
{
    /// <summary>
    /// Общее количество параллельных задач получения данных для отправки в эластик
    /// </summary>
    public long MaxParallelTasksGetData { get; init; }
    /// <summary>
    /// Количество параллельных задач, отвечающих за запись данных в эластик
    /// </summary>
    /// <remarks>Максимально рекомендуется ставить значения не превышающие число ядер на серверах</remarks>
    public long MaxParallelTasksSendToElastic { get; init; }
    /// <summary>
    /// Максимальный размер пакета, отправляемого в эластик
    /// </summary>
    public long BatchSize { get; init; }
    /// <summary>
    /// Общее максимальное количество объектов, которые будут обработаны
    /// </summary>
    /// <remarks>Если 0 - будет бесконечно крутить до тех пор пока события не пропадут</remarks>
    public long MaxItemsGetCount { get; init; }
    /// <summary>
    /// Количество объектов, для получения пачки событий
    /// </summary>
    public long MaxBufferSize { get; init; }
    /// <summary>
    /// Время ожидания на случай, если вдруг в очереди не менялось ничего и сборщик выполнился впустую
    /// </summary>
    public long TaskDelayDefault { get; init; }
}
