/*
 * Carries one batch through the pipeline: its events, the objects built from them, file info, and
 * the dead-letter records collected on the way.
 */
using Briraria.Platform.Search.Indexer.Services.Common;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using System.Collections.Generic;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.Pipeline;

public class EventsContext<TEvent> where TEvent : BaseQueueEvent
{
		public List<TEvent> Events { get; set; } = [];
		public List<object> Objects { get; set; } = [];

		public List<DeadLetterEvent> DeadLetterEvents { get; set; } = [];

		public List<FinalDeadLetter> FinalDeadLetters { get; set; } = [];

		public Dictionary<string, DataFileInfo> ObjectsFileInfo { get; set; } = [];

		/// <summary>
		/// Has the shape that the DeadLetterHelperService methods use to look up entities.
		/// </summary>
		public Dictionary<string, List<TEvent>> EventsStringIdMap { get; set; } = [];
}
