/*
 * Runs crawler work as a TPL Dataflow chain. Contexts sent to a buffer block flow into a transform
 * block. For each context, inside its own DI scope, that block checks the dead-letter queue size,
 * fetches queue events, loads data per entity event group, sends the group's packages to the index
 * in parallel and then acknowledges. ExecuteAsync seeds the buffer with one context per entity, or
 * one entity-less context, and reads finished contexts back, resending CreateNext() while pages
 * remain. One cancellation source shared by all runs stops the whole transform block after the
 * first error or cancellation.
 */
using System.Diagnostics;
using System.Threading.Tasks.Dataflow;
using Briraria.Platform.AppSettings;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using Briraria.Platform.Search.Indexer.Services.Components.Indexer;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;
using Briraria.Platform.Search.Indexer.Services.Crawler.Briraria.Platform.Settings.Search.Indexer;
using Briraria.Platform.Search.Indexer.Services.Properties;
using Briraria.Platform.Settings.Search.Indexer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;

public class CrawlerPipeline : IDisposable
{
    private readonly BufferBlock<ICrawlerPipelineContext> _bufferBlock;

    private readonly IDisposable _link1;

    private readonly TransformBlock<ICrawlerPipelineContext, ICrawlerPipelineContext> _processBlock;

    public CrawlerPipeline(Func<ICrawlerPipelineContext, IServiceProvider, CancellationToken, Task> getEvent,
        Func<EntityQueueEventsContext, IServiceProvider, CancellationToken, Task> getData,
        Func<EntitiesSendToIndexContext, IServiceProvider, CancellationToken, Task> sendDataToIndex,
        Func<ICrawlerPipelineContext, IServiceProvider, CancellationToken, Task> acknowledge, int maxDegreeOfParallelism,
        int packageIndexThreadCount, ILogger logger, IServiceScopeFactory serviceScopeFactory,
        CancellationToken cancellationToken
    )
    {
        _bufferBlock = new BufferBlock<ICrawlerPipelineContext>();

        // Given to the process block as its cancellation token and shared by all parallel runs, so
        // one cancel stops the block from taking further contexts; it is not reset, so after a
        // failure this instance processes no more contexts.
        var tokenSource = new CancellationTokenSource();


        _processBlock = new TransformBlock<ICrawlerPipelineContext, ICrawlerPipelineContext>(async context =>
            {
                logger.LogDebug("Start pipeline, CurrentThreadId = {CurrentThreadId}",
                    Environment.CurrentManagedThreadId);

                var sw = new Stopwatch();
                sw.Start();
                // A fresh scope per context keeps scoped services apart between parallel runs; the
                // index sends are awaited inside the try, so they finish before the scope is
                // disposed in finally.
                var scope = serviceScopeFactory.CreateScope();
                var serviceProvider = scope.ServiceProvider;

                try
                {
                    var appSettingsService = serviceProvider.GetRequiredService<IAppSettingsService>();
                    // Settings are read on every run, so a changed limit applies to the next
                    // context.
                    var crawlerCfg = await appSettingsService.GetAsync<CrawlerCfg>("Default",
                        cancellationToken);
                    var eventQueueService = serviceProvider.GetRequiredService<IEventQueueService>();
                    var dlqCount = await eventQueueService.GetItemsCountAsync<DeadLetterEvent>(cancellationToken);

                    // If the dead-letter queue holds more events than the configured limit, or the
                    // constant when none is set, and overflow is not allowed, both blocks are
                    // completed so no new contexts are accepted; the thrown error is then logged
                    // by the catch below, which also cancels the shared token.
                    if (dlqCount > (crawlerCfg.MaxDlqEventsCount ?? CrawlerCfgConstants.MaxDlqEventsCount) &&
                        !crawlerCfg.ContinueIndexerOnDlqOverflow)
                    {
                        _processBlock.Complete();
                        _bufferBlock.Complete();
                        throw new IndexerException(string.Format(Resources.DeadLetterQueueOverflowError, dlqCount,
                            crawlerCfg.MaxDlqEventsCount ?? CrawlerCfgConstants.MaxDlqEventsCount));
                    }

                    await getEvent(context, serviceProvider, cancellationToken);

                    // Nothing to index: the context goes back as is and acknowledge is skipped.
                    if (context.QueueEventObjects is null || context.EntityEventQueueContexts.Count == 0)
                        return context;

                    foreach (var entityEventQueueContext in context.EntityEventQueueContexts)
                    {
                        // Groups are handled one after another; only the index sends within one
                        // group run in parallel, up to packageIndexThreadCount.
                        await getData(entityEventQueueContext, serviceProvider, cancellationToken);

                        var sendToIndexPipeline = new ActionBlock<EntitiesSendToIndexContext>(
                            entitiesContext => sendDataToIndex(entitiesContext, serviceProvider, cancellationToken),
                            new ExecutionDataflowBlockOptions
                            {
                                MaxDegreeOfParallelism = packageIndexThreadCount
                            });

                        foreach (var entitiesContext in entityEventQueueContext.EntitiesContexts)
                            sendToIndexPipeline.Post(entitiesContext);

                        // Completing after all posts lets Completion finish once every queued
                        // package is sent.
                        sendToIndexPipeline.Complete();

                        // ContinueWith keeps a faulted send from throwing here; the error is
                        // logged and the pipeline token cancelled, and the check below then skips
                        // acknowledge, so the events stay in the queue.
                        await sendToIndexPipeline.Completion.ContinueWith(task =>
                        {
                            if (task.Status != TaskStatus.Faulted) return;

                            logger.LogError(task.Exception, "При отправке в индекс ошибка");
                            tokenSource.Cancel();
                        });
                        // Also throws when another parallel run has cancelled the shared source,
                        // so this context stops before acknowledging.
                        tokenSource.Token.ThrowIfCancellationRequested();
                    }

                    // Reached only when every group's sends finished without fault, so events are
                    // acknowledged only after indexing.
                    await acknowledge(context, serviceProvider, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation, including the throw above, is not logged but still stops the
                    // whole block.
                    tokenSource.Cancel();
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Ошибка в пайплайне индексации.");
                    tokenSource.Cancel();
                }
                finally
                {
                    scope.Dispose();
                }

                sw.Stop();

                logger.LogDebug("pipeline end, CurrentThreadId = {CurrentThreadId}, {ElapsedTime}s.",
                    Environment.CurrentManagedThreadId,
                    sw.Elapsed.TotalSeconds);

                return context;
            },
            new ExecutionDataflowBlockOptions
            {
                MaxDegreeOfParallelism = maxDegreeOfParallelism,
                CancellationToken = tokenSource.Token
            });

        // PropagateCompletion makes completing the buffer end the process block once it drains,
        // which ends the read loops in ExecuteAsync.
        _link1 = _bufferBlock.LinkTo(_processBlock, new DataflowLinkOptions { PropagateCompletion = true });
    }

    public void Dispose()
    {
        // Only unlinks the buffer from the process block; both blocks are left as they are.
        _link1.Dispose();
    }

    /// <summary>
    /// count is the number of entity chains still running: each seeded context adds one, and a
    /// returned context without HasNext removes one. Example: two entities, the first returning
    /// HasNext once: count 2, one resend, then two finishes bring it to 0 and the buffer completes.
    /// </summary>
    public async Task ExecuteAsync(IEnumerable<Entity> entities = null, bool cycle = false)
    {
        var count = 0;
        if (entities != null)
            foreach (var entity in entities)
            {
                count++;
                await _bufferBlock.SendAsync(new CrawlerPipelineContext(entity));
            }
        else
        {
            count++;
            await _bufferBlock.SendAsync(new CrawlerPipelineContext());
        }

        if (cycle)
        {
            // In cycle mode every returned context is resent whether or not HasNext is set, so the
            // loop runs until the process block completes or is cancelled, and count plays no
            // part.
            while (await _processBlock.OutputAvailableAsync())
            {
                var receiveValue = await _processBlock.ReceiveAsync();
                await _bufferBlock.SendAsync(receiveValue.CreateNext());
            }

            return;
        }

        // With no entity to run, nothing comes out to complete the buffer, so it completes here.
        if (count == 0)
            _bufferBlock.Complete();

        while (await _processBlock.OutputAvailableAsync())
        {
            var receiveValue = await _processBlock.ReceiveAsync();
            // CreateNext keeps the same entity with HasNext cleared, so a paged entity is fed back
            // until a run returns with HasNext false.
            if (receiveValue.HasNext)
                await _bufferBlock.SendAsync(receiveValue.CreateNext());
            else
                count--;

            if (count == 0)
                _bufferBlock.Complete();
        }
    }
}
