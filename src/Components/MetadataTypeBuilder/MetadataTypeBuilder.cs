using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using Briraria.Platform.Search.Indexer.Services.Common;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Search.Indexer.Services.Extensions;

namespace Briraria.Platform.Search.Indexer.Services.Components.MetadataTypeBuilder;

/// <summary>
/// Emits a public type per entity: plain values and computed values take the entity property's
/// type, a stored file takes DataFileInfo, an embedded entity its own emitted type (an array of it
/// for a collection).
/// </summary>
public class MetadataTypeBuilder : IMetadataTypeBuilder
{
    private readonly ModuleBuilder _moduleBuilder = AssemblyBuilder
        .DefineDynamicAssembly(new AssemblyName("Briraria.Platform.Search.Indexer.DynamicTypes"), AssemblyBuilderAccess.Run)
        .DefineDynamicModule("DynamicTypes");

    private readonly ConcurrentDictionary<string, Lazy<Type>> _types = new();

    public Type GetDynamicType(SourceMetadata metadata, SourceMetadata.Entity entity, Type entityType, string parentTypeName = null, bool keysOnly = false)
    {
        var typeName = (parentTypeName == null ? "" : parentTypeName + "_") + entity.Name + (keysOnly ? "_Keys" : "");
        return _types.GetOrAdd(typeName, name => new Lazy<Type>(() => BuildType(metadata, entity, entityType, name, keysOnly))).Value;
    }

    private Type BuildType(SourceMetadata metadata, SourceMetadata.Entity entity, Type entityType, string typeName, bool keysOnly)
    {
        var typeBuilder = _moduleBuilder.DefineType(typeName, TypeAttributes.Public | TypeAttributes.Class);
        foreach (var property in entity.Properties.Where(p => !keysOnly || p.IsPrimaryKey))
        {
            var propertyType = entityType.GetProperty(property.Name)?.PropertyType;
            var fieldType = property.Type switch
            {
                SourceMetadata.PropertyType.Blob => typeof(DataFileInfo),
                SourceMetadata.PropertyType.EmbeddedEntity => GetEmbeddedType(metadata, property, propertyType, typeName),
                _ => propertyType
            } ?? throw new NotSupportedException($"Свойство {property.Name} не найдено в типе Entity {entityType.Name}");

            typeBuilder.DefineField(property.Name, fieldType, FieldAttributes.Public);
        }

        return typeBuilder.CreateType();
    }

    private Type GetEmbeddedType(SourceMetadata metadata, SourceMetadata.Property property, Type propertyType, string typeName)
    {
        var childEntity = metadata.Entities.Single(e => e.Name == property.EntityParams.Name);
        var elementType = propertyType.GetArrayElementType();
        var childType = GetDynamicType(metadata, childEntity, elementType ?? propertyType, typeName);
        return elementType == null ? childType : childType.MakeArrayType();
    }
}
