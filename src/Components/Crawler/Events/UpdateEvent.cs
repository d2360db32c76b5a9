namespace Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;

public class UpdateEvent : BaseQueueEvent
{
}
