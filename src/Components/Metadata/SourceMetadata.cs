namespace Briraria.Platform.Search.Indexer.Services.Components.Metadata;

/// <summary>
/// Describes the entities of the storage and how their properties go to the index.
/// </summary>
public class SourceMetadata
{
    public Entity[] Entities { get; set; }

    public class Entity
    {
        public string Name { get; set; }

        /// <summary>
        /// The entity's set in the storage context.
        /// </summary>
        public string NameInSource { get; set; }

        public int TypeId { get; set; }

        public bool IsRoot { get; set; }

        public Property[] Properties { get; set; }
    }

    public class Property
    {
        public string Name { get; set; }

        public string GetName => Name;

        public PropertyType Type { get; set; }

        public bool IsPrimaryKey { get; set; }

        /// <summary>
        /// Names of the field groups of the document that hold this property.
        /// </summary>
        public string[] Indexes { get; set; }

        public EntityParams EntityParams { get; set; }
    }

    public class EntityParams
    {
        /// <summary>
        /// Name of the entity the property points to.
        /// </summary>
        public string Name { get; set; }

        public bool Custom { get; set; }

        public bool GetFieldsInsteadEntity { get; set; }
    }

    public enum PropertyType
    {
        /// <summary>
        /// A plain value copied as is.
        /// </summary>
        Default,
        Long = Default,
        /// <summary>
        /// A stored file; its text goes to the index.
        /// </summary>
        Blob,
        /// <summary>
        /// A value the storage computes in code.
        /// </summary>
        Entity,
        /// <summary>
        /// A child entity or collection, indexed as nested objects.
        /// </summary>
        EmbeddedEntity
    }
}
