namespace Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;

/// <summary>
/// An event whose processing failed; the dead-letter loop retries it.
/// </summary>
public class DeadLetterEvent : BaseQueueEvent
{
    public DeadLetterEvent()
    {
    }

    public DeadLetterEvent(BaseQueueEvent source, string error, int receiveCount)
    {
        Id = source.Id;
        TypeId = source.TypeId;
        ContextFieldName = source.ContextFieldName;
        Error = error;
        ReceiveCount = receiveCount;
    }

    public string Error { get; set; }

    public int ReceiveCount { get; set; }
}
