/*
 * Maps TicketEntityLink rows to "ticket_entity_links", requiring tenant, ticket, entity id and
 * both name texts, each capped at 200 characters. Indexes cover tenant-wide and per-ticket
 * lookups.
 */
using Alnerio.Domain.POS.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

/// <summary>
/// EF Core 配置：TicketEntityLink（ticket_entity_links）。
/// 自然實體引用（如 Account 客戶），保留 EntityTypeName/EntityName text 供 Admin UI/報表過濾。
/// </summary>
public class TicketEntityLinkConfiguration : IEntityTypeConfiguration<TicketEntityLink>
{
    public void Configure(EntityTypeBuilder<TicketEntityLink> builder)
    {
        builder.ToTable("ticket_entity_links");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.TenantId).IsRequired();
        builder.Property(e => e.TicketId).IsRequired();
        builder.Property(e => e.EntityId).IsRequired();
        builder.Property(e => e.EntityTypeName).IsRequired().HasMaxLength(200);
        builder.Property(e => e.EntityName).IsRequired().HasMaxLength(200);
        // Unlike EntityTypeName, EntityTypeId is optional, so a link can be saved with only the
        // type's name text.
        builder.Property(e => e.EntityTypeId);

        builder.HasIndex(e => e.TenantId);
        // The ticket-to-link foreign key with cascade delete is set in the ticket's mapping. This
        // index serves loading a ticket's links.
        builder.HasIndex(e => e.TicketId);
    }
}
