namespace Briraria.Platform.Search.Indexer.Services.Components;

public class IndexerException : Exception
{
    public IndexerException(string message) : base(message)
    {
    }

    public IndexerException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
