/*
 * Maps TicketStateTransition rows, each pairing a FromState and a ToState name within a tenant and
 * group. A CHECK rejects self-transitions, and a unique index stops duplicate pairs within a
 * group.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Alnerio.Domain.Automation.Entities;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

public class TicketStateTransitionConfiguration : IEntityTypeConfiguration<TicketStateTransition>
{
    public void Configure(EntityTypeBuilder<TicketStateTransition> builder)
    {
        // The database rejects any insert or update where FromState equals ToState, for example
        // "A" to "A".
        builder.ToTable("ticket_state_transitions", t =>
            t.HasCheckConstraint("CK_ticket_state_transitions_DifferentStates", "\"FromState\" != \"ToState\""));

        builder.HasKey(e => e.Id);

        builder.Property(e => e.TenantId).IsRequired();
        builder.Property(e => e.FromState).IsRequired().HasMaxLength(50);
        builder.Property(e => e.ToState).IsRequired().HasMaxLength(50);
        builder.Property(e => e.RequiredPermission).HasMaxLength(100);

        // GroupKey scoping.
        builder.Property(e => e.GroupKey).IsRequired().HasDefaultValue(Guid.Empty)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        // Per-(tenant, group, from, to) unique.
        builder.HasIndex(e => new { e.TenantId, e.GroupKey, e.FromState, e.ToState }).IsUnique();
        // The unique index leads with GroupKey, so this index serves lookups by source state that
        // span all groups.
        builder.HasIndex(e => new { e.TenantId, e.FromState });
    }
}
