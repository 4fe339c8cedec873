using Alnerio.Domain.Entities.Entities;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

/// <summary>
/// <see cref="DepartmentEntityScreen"/> join-table mapping. Composite
/// unique key on <c>(DepartmentId, EntityScreenId)</c> ensures a screen
/// can be attached to a department at most once. The department FK uses
/// Cascade Delete — when a department is deleted its attachments go with
/// it. The screen FK uses Restrict — a screen still attached to a
/// department cannot be deleted.
/// </summary>
public class DepartmentEntityScreenConfiguration : IEntityTypeConfiguration<DepartmentEntityScreen>
{
    public void Configure(EntityTypeBuilder<DepartmentEntityScreen> builder)
    {
        builder.ToTable("department_entity_screens");

        builder.HasKey(s => s.Id);
        builder.Property(s => s.TenantId).IsRequired();
        builder.Property(s => s.DepartmentId).IsRequired();
        builder.Property(s => s.EntityScreenId).IsRequired();

        // Idempotent attach: re-running the seeder for the same (dept,
        // screen) hits the unique index instead of inserting a duplicate.
        builder.HasIndex(s => new { s.DepartmentId, s.EntityScreenId })
            .IsUnique()
            .HasDatabaseName("ix_department_entity_screens_pair");

        // The pair index leads with DepartmentId, so lookups by screen alone need this separate
        // index.
        builder.HasIndex(s => s.EntityScreenId);

        // No navigation properties on either side; the relationships exist only as foreign keys.
        builder.HasOne<Department>()
            .WithMany()
            .HasForeignKey(s => s.DepartmentId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne<EntityScreen>()
            .WithMany()
            .HasForeignKey(s => s.EntityScreenId)
            .OnDelete(DeleteBehavior.Restrict);

        // Field access lets EF set these ids without going through the entity's public surface.
        builder.Property(s => s.DepartmentId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(s => s.EntityScreenId).UsePropertyAccessMode(PropertyAccessMode.Field);
    }
}
