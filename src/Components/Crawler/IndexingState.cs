namespace Briraria.Platform.Search.Indexer.Services.Components.Crawler;

public enum IndexingState
{
    New,
    Idle,
    InProgress,
    Canceling
}
