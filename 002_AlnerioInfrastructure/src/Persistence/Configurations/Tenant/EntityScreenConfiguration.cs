/*
 * Maps EntityScreen to entity_screens, giving screen type and canvas size database defaults,
 * cascading deletes to its items and limiting ScreenType with a check constraint.
 */
using Alnerio.Domain.Entities.Entities;
using Alnerio.Application.EntityScreens;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

public class EntityScreenConfiguration : IEntityTypeConfiguration<EntityScreen>
{
    public void Configure(EntityTypeBuilder<EntityScreen> builder)
    {
        builder.ToTable("entity_screens");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.TenantId).IsRequired();
        builder.Property(e => e.Name).IsRequired().HasMaxLength(200);
        builder.Property(e => e.EntityTypeId).IsRequired();
        builder.Property(e => e.ScreenType).IsRequired().HasMaxLength(20).HasDefaultValue("Grid");
        builder.Property(e => e.BackgroundImageData).HasColumnType("text");
        // With a database default, EF omits an int left at 0 on insert, so a screen created with
        // width or height 0 is stored as 800 or 600.
        builder.Property(e => e.CanvasWidth).IsRequired().HasDefaultValue(800);
        builder.Property(e => e.CanvasHeight).IsRequired().HasDefaultValue(600);
        builder.Property(e => e.SortOrder).IsRequired();
        builder.Property(e => e.IconName).IsRequired().HasMaxLength(50);

        // Items are deleted together with their screen.
        builder.HasMany(e => e.Items)
            .WithOne()
            .HasForeignKey(i => i.ScreenId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(e => new { e.TenantId, e.SortOrder });
        builder.HasIndex(e => new { e.TenantId, e.Name })
            .IsUnique();

        builder.ToTable(t =>
        {
            // The allowed values come from EntityScreenTypes.All when the model is built, so
            // changing that list takes effect only after a new migration rewrites the constraint.
            t.HasCheckConstraint(
                "CK_entity_screens_ScreenType",
                CheckConstraintSql.In("ScreenType", EntityScreenTypes.All));
        });
    }
}
