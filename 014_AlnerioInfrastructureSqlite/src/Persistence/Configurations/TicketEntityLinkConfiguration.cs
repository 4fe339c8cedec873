/*
 * Maps TicketEntityLink to the ticket_entity_links table, storing the linked entity's type and
 * name as required text of up to 200 characters next to its ids.
 */
using Alnerio.Domain.POS.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Configurations;

public class TicketEntityLinkConfiguration : IEntityTypeConfiguration<TicketEntityLink>
{
    public void Configure(EntityTypeBuilder<TicketEntityLink> builder)
    {
        builder.ToTable("ticket_entity_links");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.TenantId).IsRequired();
        // TicketId is the foreign key behind the ticket's cascading EntityLinks relationship, and
        // its index serves lookups of one ticket's links.
        builder.Property(e => e.TicketId).IsRequired();
        builder.Property(e => e.EntityId).IsRequired();
        builder.Property(e => e.EntityTypeName).IsRequired().HasMaxLength(200);
        builder.Property(e => e.EntityName).IsRequired().HasMaxLength(200);
        builder.Property(e => e.EntityTypeId);
        builder.HasIndex(e => e.TenantId);
        builder.HasIndex(e => e.TicketId);
    }
}
