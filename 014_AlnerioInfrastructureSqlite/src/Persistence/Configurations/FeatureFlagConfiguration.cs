/*
 * Maps FeatureFlag to the feature_flags table, requiring a tenant and a feature name and indexing
 * rows by tenant.
 */
using Alnerio.Domain.Settings.Entities;
using Alnerio.Infrastructure.Sqlite.Persistence.Converters;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Configurations;

/// <summary>
/// Configures the FeatureFlag entity for SQLite EF Core mapping
/// </summary>
public class FeatureFlagConfiguration : IEntityTypeConfiguration<FeatureFlag>
{
    public void Configure(EntityTypeBuilder<FeatureFlag> builder)
    {
        builder.ToTable("feature_flags");

        builder.HasKey(f => f.Id);

        builder.Property(f => f.TenantId)
               .IsRequired();

        builder.Property(f => f.FeatureName)
               .IsRequired()
               .HasMaxLength(200);

        builder.HasIndex(f => f.TenantId);

        // A tenant can hold at most one flag per FeatureName, so inserting a duplicate pair fails
        // at the database, while another tenant may reuse the same name.
        builder.HasIndex(f => new { f.TenantId, f.FeatureName })
               .IsUnique();
    }
}
