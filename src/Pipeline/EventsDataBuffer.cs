/*
 * Releases event objects strictly in arrival order. PutEvent appends to a FIFO queue and indexes
 * the entry by its event, and Commit marks events done. Only the unbroken run of completed entries
 * at the head is removed and returned. One lock guards the queue, the index and Length.
 */
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;

public class EventsDataBuffer<TEvent>
{
		private class Container
		{
				public TEvent Event { get; init; } = default!;
				public object EventObject { get; init; } = default!;
				public bool IsCompleted { get; set; }
		}

		public int Length { get; private set; }

		public IReadOnlyCollection<object> PendingDeliveryIdentities
		{
				get
				{
						lock (_lockObject)
						{
								// Returns a copy of all queued objects, completed or not, in
								// arrival order.
								return _queue.Select(container => container.EventObject).ToArray();
						}
				}
		}

		private readonly object _lockObject = new();

		private readonly Queue<Container> _queue;

		private readonly Dictionary<TEvent, Container> _dictionary;

		#region public functions

		public EventsDataBuffer()
		{
				_queue = new Queue<Container>();
				_dictionary = new Dictionary<TEvent, Container>();
		}

		public void PutEvent((TEvent, object) tuple)
		{
				lock (_lockObject)
				{
						Container container = new() { Event = tuple.Item1, EventObject = tuple.Item2 };
						_queue.Enqueue(container);
						_dictionary.TryAdd(tuple.Item1, container);
						Length++;
				}
		}

		public IEnumerable<object> Commit(IEnumerable<TEvent> events)
		{
				lock (_lockObject)
				{
						foreach (var queueEvent in events)
						{
								// Events not held in the buffer are ignored.
								if (_dictionary.TryGetValue(queueEvent, out var container))
								{
										container.IsCompleted = true;
								}
						}

						// Commit is an iterator, so nothing is marked until the result is
						// enumerated, and the lock stays held across each yield. For example,
						// after putting A, B and C, committing B yields nothing because A heads
						// the queue; committing A then yields the objects of A and B and leaves
						// Length at 1.
						while (_queue.TryPeek(out var container) && container.IsCompleted)
						{
								_queue.TryDequeue(out _);
								_dictionary.Remove(container.Event);
								Length--;
								yield return container.EventObject;
						}
				}
		}

		#endregion
}
