/*
 * Reads events from a queue in a loop, groups them into batches, loads their data, sends it to
 * Elastic, then re-queues dead letters and acknowledges the rest, using a chain of TPL Dataflow
 * blocks fed by one producer task. ProduceAsync records each event and its delivery identity in a
 * shared EventsDataBuffer and posts it to the batch block. The links pass arrays, then contexts,
 * down to the acknowledge block, which commits them in that same buffer. ExecuteAsync starts the
 * producer, and one linked cancellation source stops every stage.
 */
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;
using Briraria.Platform.Settings.Search.Indexer;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;

public class EventsProcessPipeline<TEvent> : IDisposable
    where TEvent : BaseQueueEvent
{
    #region Fields

    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly CrawlerPipelineSettings _crawlerPipelineSettings;
    private readonly Entity _entity;

    private readonly BatchBlock<TEvent> _batchBlock;
    /// <summary>
    /// Shared by the producer, which records events and reads Length and pending identities, and by
    /// the acknowledge block, which commits processed events.
    /// </summary>
    private readonly EventsDataBuffer<TEvent> _eventsDataBuffer;
    private readonly ActionBlock<EventsContext<TEvent>> _acknowledgeBlock;

    private readonly IDisposable _link1;
    private readonly IDisposable _link2;
    private readonly IDisposable _link3;

    private readonly CancellationTokenSource _cancellationTokenSource;

    private readonly TransformManyBlock<TEvent[], EventsContext<TEvent>> _getDataBlock;
    private readonly TransformBlock<EventsContext<TEvent>, EventsContext<TEvent>> _sendToElastic;

    #endregion

    #region Constructors

    public EventsProcessPipeline(IServiceScopeFactory serviceScopeFactory,
        CrawlerPipelineSettings crawlerPipelineSettings,
        Entity entity,
        string userId,
        CancellationToken cancellationParentToken)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _crawlerPipelineSettings = crawlerPipelineSettings;
        _entity = entity;

        _eventsDataBuffer = new EventsDataBuffer<TEvent>();

        // Linked to the caller's token and given to every block, so cancelling either the parent
        // or this source stops all stages.
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationParentToken);

        // With a BatchSize of 100, an array goes out on the 100th post; TriggerBatch in
        // ProduceAsync can flush a shorter one.
        _batchBlock = new BatchBlock<TEvent>((int)crawlerPipelineSettings.BatchSize);

        // One event array can yield any number of contexts, and with EnsureOrdered false each
        // leaves as soon as it is ready rather than in batch order.
        _getDataBlock = new TransformManyBlock<TEvent[], EventsContext<TEvent>>(async queueEvents =>
        {
            // Each batch gets its own DI scope, disposed after the call, so parallel batches never
            // share scoped services.
            using var scope = serviceScopeFactory.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<IGetDataBlockService>().ExecuteAsync(
                queueEvents,
                entity,
                userId,
                _cancellationTokenSource.Token);
        }, new ExecutionDataflowBlockOptions
        {
            MaxDegreeOfParallelism = (int)crawlerPipelineSettings.MaxParallelTasksGetData,
            EnsureOrdered = false,
            CancellationToken = _cancellationTokenSource.Token
        });

        _sendToElastic = new TransformBlock<EventsContext<TEvent>, EventsContext<TEvent>>(async eventsContext =>
        {
            using var scope = serviceScopeFactory.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<ISendToElasticBlockService>().ExecuteAsync(
                eventsContext,
                entity,
                _cancellationTokenSource.Token);
        }, new ExecutionDataflowBlockOptions
        {
            MaxDegreeOfParallelism = (int)crawlerPipelineSettings.MaxParallelTasksSendToElastic,
            EnsureOrdered = false,
            CancellationToken = _cancellationTokenSource.Token
        });

        // A parallelism of 1 means contexts are committed and acknowledged one at a time.
        _acknowledgeBlock = new ActionBlock<EventsContext<TEvent>>(async eventsContext =>
        {
            using var scope = serviceScopeFactory.CreateScope();
            var eventQueueService = scope.ServiceProvider.GetRequiredService<IEventQueueService>();

            // ToList runs the Commit sequence once, before the awaits below.
            var eventsToAcknowledge = _eventsDataBuffer.Commit(eventsContext.Events).ToList();
            // Dead letters go back on the queue before the remaining events are acknowledged; the
            // check skips null as well as empty collections.
            if (eventsContext.DeadLetterEvents?.Any() == true)
            {
                await eventQueueService.AddBulkToQueueAsync(eventsContext.DeadLetterEvents, _cancellationTokenSource.Token);
            }

            if (eventsContext.FinalDeadLetters?.Any() == true)
            {
                await eventQueueService.AddBulkToQueueAsync(eventsContext.FinalDeadLetters, _cancellationTokenSource.Token);
            }

            if (eventsToAcknowledge.Count > 0)
            {
                await eventQueueService.AcknowledgeBulkInQueueAsync<TEvent>(eventsToAcknowledge, _cancellationTokenSource.Token);
            }
        }, new ExecutionDataflowBlockOptions
        {
            MaxDegreeOfParallelism = 1,
            CancellationToken = _cancellationTokenSource.Token
        });

        // Completion or a fault of the batch block flows down to each later block in turn.
        _link1 = _batchBlock.LinkTo(_getDataBlock, new DataflowLinkOptions { PropagateCompletion = true });
        _link2 = _getDataBlock.LinkTo(_sendToElastic, new DataflowLinkOptions { PropagateCompletion = true });
        _link3 = _sendToElastic.LinkTo(_acknowledgeBlock, new DataflowLinkOptions { PropagateCompletion = true });
    }

    #endregion

    #region Methods

    public async Task ExecuteAsync()
    {
        var produceTask = Task.Run(ProduceAsync);
        // Resumes as soon as the producer ends or any block completes, whether by fault or
        // cancellation.
        await Task.WhenAny(produceTask, _acknowledgeBlock.Completion, _getDataBlock.Completion, _sendToElastic.Completion);
        // Cancelling stops the other stages so WhenAll can finish; since cancelled blocks end
        // Canceled, that await throws rather than returning normally.
        _cancellationTokenSource.Cancel();
        await Task.WhenAll(produceTask, _acknowledgeBlock.Completion, _getDataBlock.Completion, _sendToElastic.Completion);
    }

    public void Dispose()
    {
        // Only the links and token source are released; the blocks are not completed here.
        _link1.Dispose();
        _link2.Dispose();
        _link3.Dispose();
        _cancellationTokenSource.Dispose();
    }
    #endregion

    #region Private Methods

    private async Task ProduceAsync()
    {
        // The token is checked only between fetches; a cancel during Task.Delay throws
        // TaskCanceledException instead.
        while (!_cancellationTokenSource.Token.IsCancellationRequested)
        {
            IReadOnlyCollection<(TEvent Event, object DeliveryIdentity)?> events;
            using (var scope = _serviceScopeFactory.CreateScope())
            {
                var eventQueueService = scope.ServiceProvider.GetRequiredService<IEventQueueService>();
                events = await eventQueueService
                    .GetBulkFromQueueAsync<TEvent>(
                        _entity,
                        _eventsDataBuffer.PendingDeliveryIdentities,
                        _crawlerPipelineSettings.MaxItemsGetCount,
                        _cancellationTokenSource.Token);
            }

            // An empty or null result waits TaskDelayDefault milliseconds before polling again.
            if (events == null || events.Count == 0)
            {
                await Task.Delay((int)_crawlerPipelineSettings.TaskDelayDefault, _cancellationTokenSource.Token);
            }
            else
            {
                foreach (var item in events)
                {
                    if (item.HasValue)
                    {
                        // Each event is recorded with its delivery identity before it is posted,
                        // so the commit of its batch always finds it.
                        _eventsDataBuffer.PutEvent(item.Value);
                        _batchBlock.Post(item.Value.Event);

                        // Nothing in this loop changes Length, so it ends only when the
                        // acknowledge step's Commit shrinks the buffer or cancellation makes the
                        // delay throw.
                        while (_eventsDataBuffer.Length > _crawlerPipelineSettings.MaxBufferSize)
                        {
                            await Task.Delay((int)_crawlerPipelineSettings.TaskDelayDefault, _cancellationTokenSource.Token);
                        }
                    }
                }

                // A partial batch is flushed here; with a BatchSize of 100 and 30 events fetched,
                // TriggerBatch sends 30 at once instead of waiting for 70 more.
                if (events.Count <= _crawlerPipelineSettings.MaxItemsGetCount)
                {
                    _batchBlock.TriggerBatch();
                }
            }
        }
    }
    #endregion
}
