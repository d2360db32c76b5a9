using System.Reflection;
using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;

namespace Briraria.Platform.Search.Indexer.Services.Components.Indexer;

public interface IIndexerService
{
    /// <summary>
    /// Indexes the objects in one bulk request: a document per object, its id from the entity's
    /// primary keys, its body the field groups with their fields' values.
    /// </summary>
    Task<IndexerResult> AddToIndexAsync(string indexName, Dictionary<string, FieldInfo[]> fieldGroups, object[] objects, Entity entity, CancellationToken cancellationToken);

    /// <summary>
    /// Deletes the documents in one bulk request; a missing document is no error.
    /// </summary>
    Task<IndexerResult> DeleteFromIndexAsync(string indexName, IEnumerable<string> ids, CancellationToken cancellationToken);

    /// <summary>
    /// Drops the index and creates it empty for documents of the type.
    /// </summary>
    Task DeleteIndexAsync(string indexName, Type type, CancellationToken cancellationToken);

    Task<bool> HasIndexAsync(string indexName, CancellationToken cancellationToken);
}
