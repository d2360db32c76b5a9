namespace Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;

/// <summary>
/// An event parked for good: no retry can mend its failure.
/// </summary>
public class FinalDeadLetter : BaseQueueEvent
{
    public FinalDeadLetter()
    {
    }

    public FinalDeadLetter(BaseQueueEvent source, string error)
    {
        Id = source.Id;
        TypeId = source.TypeId;
        ContextFieldName = source.ContextFieldName;
        Error = error;
    }

    public string Error { get; set; }
}
