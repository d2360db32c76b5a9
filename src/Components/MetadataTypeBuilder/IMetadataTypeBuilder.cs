using Briraria.Platform.Search.Indexer.Services.Components.Metadata;

namespace Briraria.Platform.Search.Indexer.Services.Components.MetadataTypeBuilder;

public interface IMetadataTypeBuilder
{
    /// <summary>
    /// The type whose public fields hold an entity's indexed values, one field per property
    /// (only the primary keys when keysOnly). The same entity always gets the same type.
    /// </summary>
    Type GetDynamicType(SourceMetadata metadata, SourceMetadata.Entity entity, Type entityType, string parentTypeName = null, bool keysOnly = false);
}
