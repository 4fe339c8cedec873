using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.POS.Aggregates;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

/// <summary>
/// EF Fluent configuration for <see cref="TicketStatusValue"/>.
///
/// One mutable row per (Ticket × Group). The unique index on (TicketId, GroupId) enforces
/// the "at most one row per (ticket, group)" invariant.
///
/// RowVersion (mapped to the Postgres xmin system column) is the optimistic-lock guard:
/// EF reads RowVersion at read time and embeds it in the WHERE clause of the UPDATE — row
/// movement (differing RowVersion) results in 0 rows affected, which EF surfaces as
/// <c>DbUpdateConcurrencyException</c>.
///
/// FK constraints: Ticket FK cascades on delete. Group and State FKs are Restrict.
/// </summary>
public class TicketStatusValueConfiguration : IEntityTypeConfiguration<TicketStatusValue>
{
    /// <summary>
    /// Maps the current state of each ticket within each group, the row that changes on every
    /// status set.
    /// </summary>
    public void Configure(EntityTypeBuilder<TicketStatusValue> builder)
    {
        builder.ToTable("ticket_status_values");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.TenantId).IsRequired();
        builder.Property(e => e.TicketId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.GroupId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.StateId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.ChangedAt).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.ChangedByUserId).UsePropertyAccessMode(PropertyAccessMode.Field);
        // Source is stored as an int, so enum members must keep their numeric values.
        builder.Property(e => e.Source).HasConversion<int>().UsePropertyAccessMode(PropertyAccessMode.Field);

        // RowVersion maps to the Postgres native xmin system column.
        // Storage type: SYSTEM COLUMN xid — the underlying column is implicit on every
        // Postgres row. IsConcurrencyToken() gives OCC via UPDATE WHERE xmin = :expected.
        builder.Property(e => e.RowVersion)
            .HasColumnName("xmin")
            .HasColumnType("xid")
            .ValueGeneratedOnAddOrUpdate()
            .IsConcurrencyToken();

        // A second row for the same ticket and group fails on insert, so callers must update the
        // existing row rather than add another.
        builder.HasIndex(e => new { e.TicketId, e.GroupId }).IsUnique();
        // Serves finding every ticket currently in a given state of a group within a tenant.
        builder.HasIndex(e => new { e.TenantId, e.GroupId, e.StateId });

        // Deleting a ticket removes its current-state rows along with it.
        builder.HasOne<Ticket>().WithMany().HasForeignKey(e => e.TicketId).OnDelete(DeleteBehavior.Cascade);

        // A TicketStatusValue cannot persist with a GroupId not in ticket_state_groups, or a
        // StateId not in ticket_state_definitions. Restrict (not Cascade) on group and state
        // delete: deleting a group or state with in-flight ticket status values must be an
        // explicit operator decision.
        builder.HasOne<TicketStateGroup>().WithMany().HasForeignKey(e => e.GroupId)
            .OnDelete(DeleteBehavior.Restrict);
        // Deleting a state definition fails while any ticket still points at it, until those rows
        // are moved or removed.
        builder.HasOne<TicketStateDefinition>().WithMany().HasForeignKey(e => e.StateId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
