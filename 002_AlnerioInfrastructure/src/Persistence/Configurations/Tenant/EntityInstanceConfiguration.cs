/*
 * Maps EntityInstance rows into entity_instances, keeping per-instance field values in a single
 * jsonb column and indexing them by tenant, type and state.
 */
using Alnerio.Domain.Entities.Aggregates;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

/// <summary>
/// Persistence mapping for the generic entity dispatcher's per-tenant row.
/// Field values are stored as a JSONB blob.
/// </summary>
public class EntityInstanceConfiguration : IEntityTypeConfiguration<EntityInstance>
{
    public void Configure(EntityTypeBuilder<EntityInstance> builder)
    {
        builder.ToTable("entity_instances");

        builder.HasKey(e => e.Id);

        // Domain events are held in memory only and get no column.
        builder.Ignore(e => e.DomainEvents);

        builder.Property(e => e.TenantId).IsRequired();

        builder.Property(e => e.EntityTypeId).IsRequired();

        builder.Property(e => e.Name)
            .IsRequired()
            .HasMaxLength(300);

        builder.Property(e => e.CurrentState)
            .IsRequired()
            .HasMaxLength(100);

        // jsonb is a PostgreSQL column type, so the database rejects text that is not valid JSON
        // on write.
        builder.Property(e => e.FieldValuesJson)
            .IsRequired()
            .HasColumnType("jsonb");

        builder.HasIndex(e => e.TenantId);
        // These composite indexes lead with TenantId, so per-tenant listings by type or by state
        // can seek within one tenant.
        builder.HasIndex(e => new { e.TenantId, e.EntityTypeId });
        builder.HasIndex(e => new { e.TenantId, e.CurrentState });
    }
}
