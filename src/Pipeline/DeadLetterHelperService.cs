/*
 * Turns a failed entity into a queue record. Both methods look up the entity's event list by id,
 * take its first event, log it, and append a new record to a collection the caller passes in.
 * AddDeadLetterEvent builds a DeadLetterEvent that carries a receive count, and AddFinalDeadLetter
 * builds a FinalDeadLetter. Neither method writes to a queue: the caller owns the collections and
 * sends them on.
 */
using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using Briraria.Platform.GraphQL.Services.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;

public class DeadLetterHelperService
{
		private readonly ILogger<DeadLetterHelperService> _logger;
		private readonly TimeLogger<DeadLetterHelperService> _timeLogger;

		public DeadLetterHelperService(ILogger<DeadLetterHelperService> logger, TimeLogger<DeadLetterHelperService> timeLogger)
		{
				_logger = logger;
				_timeLogger = timeLogger;
		}

		public void AddDeadLetterEvent<T>(
				ICollection<DeadLetterEvent> dlqCollection,
				IReadOnlyDictionary<string, List<T>> entityIdEvents,
				string entityId,
				string reason,
				Exception exception,
				string exceptionMessage
				)
				where T : BaseQueueEvent
		{
				// An id that is missing from the map throws instead of being skipped.
				if (!entityIdEvents.TryGetValue(entityId, out var events))
				{
						throw new InvalidOperationException("Not found Event by id = " + entityId);
				}

				// Only the first event stands for the whole entity, and an empty list makes First
				// throw.
				var firstEvent = events.First();

				DeadLetterEvent newDeadLetterEvent;

				// A fresh event starts with receive count 1 and is logged as an error. An event
				// that is already a DeadLetterEvent is wrapped again with its count plus one (for
				// example, 2 becomes 3) and is logged as a warning through the time logger. Either
				// way the reason text is reason + ": " + the exception message, falling back to
				// exceptionMessage, for example "Send failed: timeout".
				if (firstEvent is not DeadLetterEvent deadLetterEvent)
				{
						newDeadLetterEvent = new DeadLetterEvent(firstEvent, reason + ": " + (exception?.Message ?? exceptionMessage), 1);

						if (exception != null)
							_logger.LogError(exception, "[DLQ].{entitiesName} {entityId} {dlqMessage}. ",
								firstEvent.ContextFieldName, entityId, reason);
						else
							_logger.LogError("[DLQ].{entitiesName} {entityId} {dlqMessage}. {exceptionMessage}",
								firstEvent.ContextFieldName, entityId, reason, exceptionMessage);
				}
				else
				{
						newDeadLetterEvent = new DeadLetterEvent(firstEvent, reason + ": " + (exception?.Message ?? exceptionMessage), deadLetterEvent.ReceiveCount + 1);
						// The first argument joins "DLQ", the context field name and the entity
						// id, so "Orders" and "42" give "DLQOrders42".
						_timeLogger.LogWarning("DLQ" + firstEvent.ContextFieldName + entityId, "[DLQ].{entitiesName} {entityId} {dlqMessage}. {exception}", firstEvent.ContextFieldName, entityId, reason, exception?.ToString() ?? exceptionMessage);
				}

				dlqCollection.Add(newDeadLetterEvent);
		}

		public void AddFinalDeadLetter<T>(
			ICollection<FinalDeadLetter> finalDeadLetters,
			IReadOnlyDictionary<string, List<T>> entityIdEvents,
			string entityId,
			Exception exception
		) where T: BaseQueueEvent
		{
			if (!entityIdEvents.TryGetValue(entityId, out var events))
			{
				throw new InvalidOperationException("Not found Event by id = " + entityId);
			}

			var firstEvent = events.First();

			// exception is read without a null check, so callers must pass one.
			_logger.LogWarning(exception, "[FinalDeadLetter].{entitiesName} {entityId} {dlqMessage}.",
					firstEvent.ContextFieldName, entityId, exception.Message);

			finalDeadLetters.Add(new FinalDeadLetter(firstEvent, exception.Message));
		}
}
