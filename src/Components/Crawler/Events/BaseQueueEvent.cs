namespace Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;

/// <summary>
/// A change event of one record, kept in a queue as JSON.
/// </summary>
public abstract class BaseQueueEvent
{
    /// <summary>
    /// The record's key: a value, or an object of key values.
    /// </summary>
    public object Id { get; set; }

    public int TypeId { get; set; }

    /// <summary>
    /// NameInSource of the record's entity.
    /// </summary>
    public string ContextFieldName { get; set; }
}
