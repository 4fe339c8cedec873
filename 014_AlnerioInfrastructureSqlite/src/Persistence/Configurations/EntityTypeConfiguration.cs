using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Infrastructure.Sqlite.Persistence.Converters;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Configurations;

/// <summary>
/// Configures the EntityType aggregate for SQLite EF Core mapping.
/// </summary>
public class EntityTypeConfiguration : IEntityTypeConfiguration<EntityType>
{
    public void Configure(EntityTypeBuilder<EntityType> builder)
    {
        builder.ToTable("entity_types");
        builder.HasKey(e => e.Id);

        // DomainEvents is held in memory only; without Ignore, EF Core would try to map the
        // collection as a navigation or column.
        builder.Ignore(e => e.DomainEvents);

        builder.Property(e => e.TenantId)
               .IsRequired();

        builder.Property(e => e.NameAr)
               .IsRequired()
               .HasMaxLength(200);

        builder.Property(e => e.NameEn)
               .HasMaxLength(200);

        builder.Property(e => e.DefaultState)
               .IsRequired()
               .HasMaxLength(100);

        // Custom fields and states are stored as JSON text; the mapping does not check their
        // shape, so validation has to happen before saving.
        builder.Property(e => e.CustomFieldsJson)
               .IsRequired()
               .HasColumnType("TEXT");

        builder.Property(e => e.StatesJson)
               .IsRequired()
               .HasColumnType("TEXT");

        // Field access makes EF Core read and write the backing field directly instead of going
        // through the property.
        builder.Property(e => e.BootstrapKey)
               .HasMaxLength(50)
               .UsePropertyAccessMode(PropertyAccessMode.Field);

        // Unique per tenant only at the DB level when BootstrapKey is non-null
        // (partial unique index — seeded types have a key; user-created types have null)
        builder.HasIndex(e => new { e.TenantId, e.BootstrapKey })
               .IsUnique()
               .HasDatabaseName("ix_entity_types_tenant_bootstrap_key")
               .HasFilter("\"BootstrapKey\" IS NOT NULL");

        // Serves tenant-scoped lookups; the composite index also leads with TenantId, but its
        // filter leaves out rows whose BootstrapKey is null.
        builder.HasIndex(e => e.TenantId);
    }
}
