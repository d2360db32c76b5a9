namespace Briraria.Platform.Search.Indexer.Services.Components;

/// <summary>
/// A failure no retry can mend: the event is parked as a FinalDeadLetter.
/// </summary>
public class FinalDeadLetterException : IndexerException
{
    public FinalDeadLetterException(string message) : base(message)
    {
    }
}
