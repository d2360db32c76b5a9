// Stand-in for the platform's storage library: the smallest model on PostgreSQL (EF Core) that lets
// every indexer path run. Documents carry a stored file (Blob); orders carry a value computed in
// code (Entity) and a collection of lines (EmbeddedEntity).
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Storage;

/// <summary>
/// The storage's database context, as the indexer's code sees it.
/// </summary>
public interface IDbContext
{
}

/// <summary>
/// A stored record whose property values can be read by name.
/// </summary>
public interface IKeyedEntity
{
    object this[string propertyName] { get; }
}

public abstract class KeyedEntity : IKeyedEntity
{
    object IKeyedEntity.this[string propertyName] => GetType().GetProperty(propertyName)?.GetValue(this);
}

/// <summary>
/// A reference to a stored file: its key in stored_files, its name and its content type.
/// </summary>
[Owned]
public class Handle
{
    public string Key { get; set; }
    public string Name { get; set; }
    public string ContentType { get; set; }
}

public class StoredFile
{
    public string Key { get; set; }
    public byte[] Content { get; set; }
}

public class Document : KeyedEntity
{
    public long Id { get; set; }
    public string Title { get; set; }
    public Handle File { get; set; }
}

public class Order : KeyedEntity
{
    public long Id { get; set; }
    public string Number { get; set; }
    public string Customer { get; set; }
    public List<OrderLine> Lines { get; set; }

    /// <summary>
    /// Computed in code, not stored.
    /// </summary>
    [NotMapped]
    public string Summary => $"Заказ {Number}: {Customer}";
}

public class OrderLine : KeyedEntity
{
    public long Id { get; set; }
    public long OrderId { get; set; }
    public string Product { get; set; }
    public long Quantity { get; set; }
}

public class StorageDbContext : DbContext, IDbContext
{
    public StorageDbContext(DbContextOptions<StorageDbContext> options) : base(options)
    {
    }

    public DbSet<Document> Documents { get; set; }
    public DbSet<StoredFile> StoredFiles { get; set; }
    public DbSet<Order> Orders { get; set; }
    public DbSet<OrderLine> OrderLines { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<StoredFile>().HasKey(f => f.Key);
        modelBuilder.Entity<Document>().OwnsOne(d => d.File, file =>
        {
            file.Property(f => f.Key).HasColumnName("file_key");
            file.Property(f => f.Name).HasColumnName("file_name");
            file.Property(f => f.ContentType).HasColumnName("file_contenttype");
        });
        modelBuilder.Entity<Document>().Navigation(d => d.File).IsRequired();
        // Tables and columns in lower case, as storage.sql creates them.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            if (entityType.IsOwned())
            {
                continue;
            }

            entityType.SetTableName(entityType.GetTableName()!.ToLowerInvariant());
            foreach (var property in entityType.GetProperties())
            {
                property.SetColumnName(property.GetColumnName().ToLowerInvariant());
            }
        }
    }
}
