/*
 * Runs one pass over the dead-letter queue. It can refuse to start when the queue is too large,
 * then pulls a batch of DeadLetterEvents and groups them by the source entity whose NameInSource
 * matches each event's ContextFieldName. Each group goes through the data-fetch block and then the
 * send-to-Elastic block, and any dead letters or final dead letters produced along the way are put
 * back on the queue. Only after every group is handled is the batch acknowledged.
 */
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using Briraria.Platform.Search.Indexer.Services.Components.Indexer;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Search.Indexer.Services.Properties;
using Briraria.Platform.Settings.Search.Indexer;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;

public class DlqProcessService : IDlqProcessService
{
		private readonly IEventQueueService _eventQueueService;
		private readonly ISourceMetadataService _sourceMetadataService;

		private readonly IGetDataBlockService _getDataBlockService;

		private readonly ISendToElasticBlockService _sendToElasticBlockService;
		private readonly CrawlerCfg _crawlerCfg;

		public DlqProcessService(
				IEventQueueService eventQueueService,
				ISourceMetadataService sourceMetadataService,
				IGetDataBlockService getDataBlockService,
				ISendToElasticBlockService sendToElasticBlockService,
				CrawlerCfg crawlerCfg
				)
		{
				_eventQueueService = eventQueueService;
				_sourceMetadataService = sourceMetadataService;
				_getDataBlockService = getDataBlockService;
				_sendToElasticBlockService = sendToElasticBlockService;
				// The configuration passes through WithDefaultValues once here, and only that
				// result is kept for later reads.
				_crawlerCfg = crawlerCfg.WithDefaultValues();
		}

		public async Task<int> ExecuteAsync(string crawlerUserId, CancellationToken cancellationToken)
		{
				// With continuation off, a queue holding more than MaxDlqEventsCount items stops
				// the run with an IndexerException. With a limit of 1000, 1001 items throws and
				// exactly 1000 proceeds.
				if (!_crawlerCfg.ContinueIndexerOnDlqOverflow)
				{
						var itemsCount = await _eventQueueService.GetItemsCountAsync<DeadLetterEvent>(cancellationToken);
						if (itemsCount > _crawlerCfg.MaxDlqEventsCount)
						{
								throw new IndexerException(
										string.Format(
												Resources.DeadLetterQueueOverflowError,
											itemsCount, _crawlerCfg.MaxDlqEventsCount));
						}
				}

				var metadata = await _sourceMetadataService.GetMetadataAsync(cancellationToken);

				var batchQueueEvents = await _eventQueueService.GetBulkFromQueueAsync<DeadLetterEvent>(false, _crawlerCfg.MaxItemsGetCount, cancellationToken);

				// A null batch means nothing was fetched, so nothing is acknowledged and 0 is
				// returned.
				if (batchQueueEvents == null)
				{
						return 0;
				}

				// Entries without a value are skipped. Single throws if no entity, or more than
				// one, has a NameInSource equal to the event's ContextFieldName, which ends the
				// run before any acknowledgement.
				var deadLetterEventGroups = batchQueueEvents.Where(queueEventTuple => queueEventTuple.HasValue)
						.GroupBy(queueEvent =>
								metadata.Entities.Single(entity =>
										entity.NameInSource == queueEvent!.Value.Item1.ContextFieldName),
								tuple => tuple!.Value.Item1);

				foreach (var group in deadLetterEventGroups)
				{
						foreach (var eventsContext in await _getDataBlockService.ExecuteAsync(
								           group.ToList(),
								           group.Key,
								           crawlerUserId,
								           cancellationToken
						           ))
						{
								await _sendToElasticBlockService.ExecuteAsync(eventsContext, group.Key, cancellationToken);
								// Events that fail again in this pass are queued anew, because the
								// original batch is acknowledged below.
								if (eventsContext.DeadLetterEvents.Any())
								{
										await _eventQueueService.AddBulkToQueueAsync(eventsContext.DeadLetterEvents, cancellationToken);
								}

								if (eventsContext.FinalDeadLetters.Any())
								{
										await _eventQueueService.AddBulkToQueueAsync(eventsContext.FinalDeadLetters, cancellationToken);
								}
						}
				}

			// Acknowledgement comes last, so an exception in any group leaves the whole batch
			// unacknowledged. The second item of each valued tuple is what gets acknowledged.
			await _eventQueueService.AcknowledgeBulkInQueueAsync<DeadLetterEvent>(
				batchQueueEvents.Where(tuple => tuple.HasValue)
					.Select(tuple => tuple!.Value.Item2).ToList(),
				cancellationToken);

			// The count covers the whole fetched batch, including entries that had no value.
			return batchQueueEvents.Count;
		}
}
