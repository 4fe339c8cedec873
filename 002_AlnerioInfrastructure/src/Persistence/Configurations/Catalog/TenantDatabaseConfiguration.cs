/*
 * Maps each tenant's database location and encrypted credentials to tenant_databases; this is the
 * row the connection resolver reads.
 */
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Catalog;

public class TenantDatabaseConfiguration : IEntityTypeConfiguration<TenantDatabase>
{
    public void Configure(EntityTypeBuilder<TenantDatabase> builder)
    {
        builder.ToTable("tenant_databases");
        // Keying by TenantId allows one row per tenant, so the resolver's FirstOrDefault by tenant
        // has at most one match.
        builder.HasKey(td => td.TenantId);

        builder.Property(td => td.ServerHost).IsRequired().HasMaxLength(255);
        // EF omits the column when the CLR value is 0, so a port left at 0 is stored as 5432.
        builder.Property(td => td.ServerPort).IsRequired().HasDefaultValue(5432);
        builder.Property(td => td.DatabaseName).IsRequired().HasMaxLength(100);
        builder.Property(td => td.EncryptedCredentials).IsRequired();
        // The resolver passes this value to Decrypt together with the credentials.
        builder.Property(td => td.KekId).IsRequired().HasMaxLength(100);
        builder.Property(td => td.CurrentMigrationVersion).HasMaxLength(100);
        builder.Property(td => td.CreatedAt).IsRequired();
        builder.Property(td => td.UpdatedAt);
    }
}
