using Briraria.Platform.Search.Indexer.Services.Components.Crawler;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;
using Briraria.Platform.Settings.Search.Indexer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Platform.Search.Indexer.Services.Crawler;

/// <summary>
/// Runs one update pipeline and one reindex pipeline per root entity, plus a single DLQ loop, and
/// stops all of them as soon as any one finishes.
/// </summary>
public class CrawlerPipelineService : ICrawlerService
{
    /// <summary>
    /// Таймаут indexSessionsTask
    /// </summary>
    private const int DelayDefault = 60000;

    private readonly CrawlerCfg _crawlerSettings;
    private readonly ILogger<CrawlerService> _logger;
    private readonly ISourceMetadataService _sourceMetadataService;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly ICrawlerRestrictiveService _crawlerRestrictiveService;

    /// <summary>
    /// Идентификатор пользователя, под которым будут вычитываться данные
    /// </summary>
    /// <remarks>Данный идентификатор будет проставлен при получении данных для внутренних механизмов системы, таких как подписки</remarks>
    public string UserId { get; set; }

    public CrawlerPipelineService(
        ISourceMetadataService sourceMetadataService,
        ILogger<CrawlerService> logger,
        IServiceScopeFactory serviceScopeFactory,
        CrawlerCfg crawlerCfg,
        ICrawlerRestrictiveService crawlerRestrictiveService)
    {
        _logger = logger;
        _serviceScopeFactory = serviceScopeFactory;
        _crawlerRestrictiveService = crawlerRestrictiveService;
        // Defaults are applied once here, so PipelineSettings always contains both queue keys used
        // below.
        _crawlerSettings = crawlerCfg.WithDefaultValues();
        _sourceMetadataService = sourceMetadataService;
    }

    /// <summary>
    /// Для всех корневых ENTITY-типов создаёт и запускает таск, который индексирует данные из DBContext
    /// </summary>
    /// <returns>Задача, выполняющая индексацию</returns>
    public async Task IndexAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("{@CrawlerCfg}", _crawlerSettings);

        // Settings are passed through the restrictive service on each run; the pipelines use this
        // result, not _crawlerSettings.
        var crawlerSettings = await _crawlerRestrictiveService.RestrictAsync(_crawlerSettings, cancellationToken);

        // A linked source lets the first finished task cancel all the others without cancelling
        // the caller's token.
        using CancellationTokenSource tokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var cancelToken = tokenSource.Token;

        var resultMetadata = await _sourceMetadataService.GetMetadataAsync(cancelToken);

        var rootEntities = resultMetadata.Entities.Where(entity => entity.IsRoot).ToArray();

        var taskList = new List<Task>();

        foreach (var rootEntity in rootEntities)
        {
            var updateEntityTask = CreateWrappedTask(
                async () =>
                {
                    using var pipeline = new EventsProcessPipeline<Components.Crawler.Events.UpdateEvent>(_serviceScopeFactory,
                        crawlerSettings.PipelineSettings[nameof(Components.Crawler.Events.UpdateEvent)], rootEntity, UserId, cancelToken);
                    await pipeline.ExecuteAsync();
                },
                cancelToken,
                $"Update index: {rootEntity.Name}");

            taskList.Add(updateEntityTask);
            
            var reindexTask = CreateWrappedTask(
                async () =>
                {
                    using var pipeline = new EventsProcessPipeline<Components.Crawler.Events.ReindexEvent>(_serviceScopeFactory,
                        crawlerSettings.PipelineSettings[nameof(Components.Crawler.Events.ReindexEvent)], rootEntity, UserId, cancelToken);
                    await pipeline.ExecuteAsync();
                },
                cancelToken,
                $"Reindex index: {rootEntity.Name}");

            taskList.Add(reindexTask);
        }

        // dlq queue task
        var dlqTask = CreateWrappedTask(
                           async () =>
                           {
                               // The loop and its delay check the linked token, so the first task
                               // to end stops it too.
                               while (!cancelToken.IsCancellationRequested)
                               {
                                   var count = 0;
                                   using (var scope = _serviceScopeFactory.CreateScope())
                                   {
                                       count = await scope.ServiceProvider.GetRequiredService<IDlqProcessService>().ExecuteAsync(UserId, cancelToken);
                                   }

                                   // дальше по задумке, должен быть цикл с солидной задержкой. Если выполняем без дали - загрузили процессор под 100%. infinity cycle
                                   if (count == 0)
                                   {
                                       // если текущий обработчик ничего не вычитал из dlq, делаем задержку, чтобы не пытаться что-то делать, если из очереди не вычитано сообщений
                                       await Task.Delay(DelayDefault, cancelToken);
                                   }
                               }
                           },
                           cancelToken,
                           "DLQ process");
        
        taskList.Add(dlqTask);
        
        // Any task completing, including by failure or cancellation, triggers shutdown of the
        // others.
        await Task.WhenAny(taskList);

        // Cancels every sibling task once the first one ends.
        tokenSource.Cancel();

        // WhenAll rethrows a task's failure after the source is disposed, so an error still
        // propagates to the caller.
        await Task.WhenAll(taskList).ContinueWith(all => { tokenSource.Dispose(); return all; }, CancellationToken.None).Unwrap();
    }

    /// <summary>
    /// Cancellation is swallowed so that a shutdown ends the task quietly; other errors are logged
    /// with the task name and rethrown.
    /// </summary>
    private Task CreateWrappedTask(Func<Task> func, CancellationToken cancellationToken, string taskName) =>
        Task.Run(
            async () =>
            {
                try
                {
                    await func();
                }
                catch (OperationCanceledException)
                {
                    // do nothing, expected behavior if task cancellation was invoked outside this method (for example on application stopping)
                }
                catch (AggregateException exception)
                {
                    // hack: AggregateException bubbles when calling Task.Wait on Task with child tasks
                    if (exception.InnerException is TaskCanceledException)
                    {
                        return;
                    }
                    
                    _logger.LogError(exception, "Error while task {TaskName}.", taskName);
                    // fail console application on unexpected exception in indexer
                    throw;
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Error while task {TaskName}.", taskName);
                    // fail console application on unexpected exception in indexer
                    throw;
                }
            },
            cancellationToken);
}
