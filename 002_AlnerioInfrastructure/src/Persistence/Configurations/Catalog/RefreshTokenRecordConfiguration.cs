/*
 * Maps RefreshToken to refresh_tokens, with required user, tenant, hash and times, a nullable
 * revocation time and an optional terminal and printer binding.
 */
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Catalog;

public class RefreshTokenRecordConfiguration : IEntityTypeConfiguration<RefreshToken>
{
    public void Configure(EntityTypeBuilder<RefreshToken> builder)
    {
        builder.ToTable("refresh_tokens");
        builder.HasKey(rt => rt.Id);

        builder.Property(rt => rt.UserId).IsRequired();
        builder.Property(rt => rt.TenantId).IsRequired();
        builder.Property(rt => rt.TokenHash).IsRequired().HasMaxLength(500);
        builder.Property(rt => rt.ExpiresAt).IsRequired();
        builder.Property(rt => rt.CreatedAt).IsRequired();
        builder.Property(rt => rt.RevokedAt);

        // Nullable access binding: rows issued without a terminal or
        // printer leave these NULL.
        builder.Property(rt => rt.TerminalId);
        builder.Property(rt => rt.BoundPrinterId);

        // User comes first in the index, so it serves lookups by user alone as well as by user and
        // tenant together.
        builder.HasIndex(rt => new { rt.UserId, rt.TenantId });
        // Because this index is unique, inserting a second row with the same hash fails in the
        // database, and a lookup by hash returns at most one row.
        builder.HasIndex(rt => rt.TokenHash).IsUnique();
    }
}
