using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.POS.Aggregates;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

/// <summary>
/// EF Fluent configuration for <see cref="TicketStatusHistory"/>.
///
/// Append-only audit table: every mutation event (submission, set-status, bulk-set-status,
/// sweep-post-writer) writes one row capturing from-state → to-state + source +
/// changed-by user/system + payload.
///
/// Index strategy:
/// - (TicketId, At) — composite for "show me the history of this ticket".
/// - (TenantId, GroupId, ToStateId) — composite for cross-ticket analytics (e.g., "show every
///   ticket transitioned to &lt;state&gt; in the last 30 days") without scanning the full history
///   table.
///
/// FK to Ticket.Id is configured as Cascade. FromStateId / ToStateId / GroupId have no
/// FK constraints.
/// </summary>
public class TicketStatusHistoryConfiguration : IEntityTypeConfiguration<TicketStatusHistory>
{
    /// <summary>
    /// Maps the append-only status history, one row per status change.
    /// </summary>
    public void Configure(EntityTypeBuilder<TicketStatusHistory> builder)
    {
        builder.ToTable("ticket_status_history");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.TenantId).IsRequired();
        builder.Property(e => e.TicketId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.GroupId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.FromStateId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.ToStateId).UsePropertyAccessMode(PropertyAccessMode.Field);

        // At is the event time used to order a ticket's history through the (TicketId, At) index.
        builder.Property(e => e.At).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.UserId).UsePropertyAccessMode(PropertyAccessMode.Field);
        // Source is stored as its int value; reordering its enum members changes the meaning of
        // existing history rows.
        builder.Property(e => e.Source).HasConversion<int>().UsePropertyAccessMode(PropertyAccessMode.Field);

        // The composite (TicketId, At) index supports the per-ticket status-history reads.
        builder.HasIndex(e => new { e.TicketId, e.At });

        // Because GroupId and the state ids have no FK, history rows keep their ids even after the
        // referenced group or state is deleted.
        builder.HasIndex(e => new { e.TenantId, e.GroupId, e.ToStateId });

        // FK → Ticket only. State / group references have no FK.
        builder.HasOne<Ticket>().WithMany().HasForeignKey(e => e.TicketId).OnDelete(DeleteBehavior.Cascade);
    }
}
