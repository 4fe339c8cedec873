/*
 * Maps tenants to the tenants table with required name, currency and language columns, the status
 * stored as text, the owner, and creation and modification times.
 */
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Identity.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Catalog;

public class TenantRecordConfiguration : IEntityTypeConfiguration<TenantRecord>
{
    public void Configure(EntityTypeBuilder<TenantRecord> builder)
    {
        builder.ToTable("tenants");
        builder.HasKey(t => t.Id);

        builder.Property(t => t.Name).IsRequired().HasMaxLength(200);
        // EF omits the column when the property is null, so a null currency is stored as "EGP";
        // the language below falls back to "ar-EG" the same way.
        builder.Property(t => t.BaseCurrency).IsRequired().HasMaxLength(10)
            .HasDefaultValue("EGP");
        builder.Property(t => t.DefaultLanguage).IsRequired().HasMaxLength(10)
            .HasDefaultValue("ar-EG");
        // Stores the enum member's name, up to 30 characters; renaming a member leaves existing
        // rows unreadable as that value.
        builder.Property(t => t.Status).IsRequired().HasConversion<string>()
            .HasMaxLength(30);
        builder.Property(t => t.OwnerUserId).IsRequired();
        builder.Property(t => t.CreatedAt).IsRequired();
        builder.Property(t => t.ModifiedAt);
    }
}
