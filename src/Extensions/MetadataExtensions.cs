using System.Reflection;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;

namespace Briraria.Platform.Search.Indexer.Services.Extensions;

public static class MetadataExtensions
{
    public static string GetIndexName(this SourceMetadata.Entity entity) => entity.Name.ToLowerInvariant();

    /// <summary>
    /// Each field group named in the properties' Indexes, with the dynamic type's fields of the
    /// properties that list it.
    /// </summary>
    public static Dictionary<string, FieldInfo[]> GetTypeFieldGroups(this SourceMetadata.Entity entity, Type dynamicType, SourceMetadata metadata) =>
        entity.Properties
              .SelectMany(property => (property.Indexes ?? []).Select(index => (index, field: dynamicType.GetField(property.Name))))
              .GroupBy(group => group.index, group => group.field)
              .ToDictionary(group => group.Key, group => group.ToArray());
}
