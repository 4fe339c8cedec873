/*
 * Maps the Ticket aggregate to the SQLite tickets table for Entity Framework Core. Money amounts
 * are stored as INTEGER through the shared Monetary converter. The owned Details object is
 * flattened into prefixed columns on the same row, and the five child collections are deleted
 * along with their ticket. A virtual computed column built from SalesChangedSql flags tickets
 * whose reported figures no longer match, and a partial index over that column finds them per
 * branch.
 */
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Infrastructure.Persistence;
using Alnerio.Infrastructure.Sqlite.Persistence.Converters;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Configurations;

public class TicketConfiguration : IEntityTypeConfiguration<Ticket>
{
    /// <summary>
    /// Raw SQL behind the computed SalesChanged column, with values cast to REAL before comparing.
    /// For Paid or Closed tickets it is true when the grand total or total tax differs from the
    /// reported values. For any other state it is true when anything at all was reported. Example:
    /// a Paid ticket with GrandTotal 1000 and ReportedSales 900 yields true, and an Open ticket
    /// with both reported values at 0 yields false.
    /// </summary>
    public const string SalesChangedSql =
        "CASE WHEN \"State\" IN ('Paid', 'Closed') " +
        "THEN (CAST(\"GrandTotal\" AS REAL) <> CAST(\"ReportedSales\" AS REAL) OR CAST(\"TotalTax\" AS REAL) <> CAST(\"ReportedTax\" AS REAL)) " +
        "ELSE (CAST(\"ReportedSales\" AS REAL) <> 0 OR CAST(\"ReportedTax\" AS REAL) <> 0) END";

    public void Configure(EntityTypeBuilder<Ticket> builder)
    {
        builder.ToTable("tickets");
        builder.HasKey(t => t.Id);
        builder.Ignore(t => t.DomainEvents);
        builder.Property(t => t.TenantId).IsRequired();
        builder.Property(t => t.BranchId).IsRequired();
        // SalesChangedSql and the IX_tickets_Live filter compare State against text such as
        // 'Paid', so State must be stored as those names for them to match.
        builder.Property(t => t.State).IsRequired().HasMaxLength(50);
        builder.Property(t => t.Currency).IsRequired().HasMaxLength(10);
        builder.Property(t => t.Subtotal).HasConversion(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(t => t.TotalTax).HasConversion(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(t => t.TotalDiscount).HasConversion(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(t => t.GrandTotal).HasConversion(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        // The reported amounts default to 0 on insert, so SalesChangedSql is false for a new
        // ticket that is not yet Paid or Closed.
        builder.Property(t => t.ReportedSales).HasConversion(DecimalToLongConverter.Monetary).HasColumnType("INTEGER").HasDefaultValue(0m);
        builder.Property(t => t.VoidedTotal).HasConversion(DecimalToLongConverter.Monetary).HasColumnType("INTEGER").HasDefaultValue(0m);
        builder.Property(t => t.ReportedTax).HasConversion(DecimalToLongConverter.Monetary).HasColumnType("INTEGER").HasDefaultValue(0m);
        builder.Property(t => t.TotalPaid).HasConversion(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(t => t.RemainingBalance).HasConversion(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(t => t.TicketTypeId).IsRequired();
        builder.HasIndex(t => new { t.TenantId, t.TicketTypeId });
        builder.Property(t => t.DepartmentId);
        builder.HasIndex(t => new { t.TenantId, t.DepartmentId, t.State });
        builder.Property(t => t.EntryEntityLinkId);
        builder.Property(t => t.SplitFromTicketId);

        builder.OwnsOne(t => t.Details, details =>
        {
            details.Property(d => d.ScheduledAt).HasColumnName("details_scheduled_at");
            details.Property(d => d.DeliveryAddress).HasColumnName("details_delivery_address").HasMaxLength(500);
            details.Property(d => d.RequiresCustomerSnapshot).HasColumnName("details_requires_customer").IsRequired();
            details.Property(d => d.RequiresAddressSnapshot).HasColumnName("details_requires_address").IsRequired();
            details.Property(d => d.RequiresScheduledAtSnapshot).HasColumnName("details_requires_scheduled_at").IsRequired();
            // The Guid list is stored as one string column. The comparer lets change tracking
            // notice edits inside the list, which a reference comparison would miss. The default
            // is an empty array.
            details.Property(d => d.RequiredEntityTypeIds)
                .HasColumnName("details_required_entity_type_ids")
                .HasConversion<string>(GuidListConversion.Converter, GuidListConversion.Comparer)
                .IsRequired()
                .HasDefaultValue(Array.Empty<Guid>());
        });

        builder.HasIndex(t => new { t.TenantId, t.BranchId, t.State });
        // Rejects a second ticket with the same number under the same tenant, numerator and period
        // key; for example, two tickets both numbered 5 for one numerator in one period cannot
        // both be saved.
        builder.HasIndex(t => new { t.TenantId, t.TicketNumeratorId, t.PeriodKey, t.TicketNumber })
            .IsUnique()
            .HasDatabaseName("ix_tickets_numbering_unique");
        builder.Property(t => t.PeriodKey).HasMaxLength(10).IsRequired();
        builder.Property(t => t.DisplayNumber).HasMaxLength(32).IsRequired();
        builder.Property(t => t.TicketNumeratorId).IsRequired();
        builder.HasIndex(t => new { t.TenantId, t.DisplayNumber });
        builder.HasIndex(t => t.TicketNumeratorId);
        builder.HasIndex(t => new { t.TenantId, t.CreatedAt });
        builder.HasIndex(t => new { t.TenantId, t.State, t.CreatedAt });
        builder.HasIndex(t => new { t.TenantId, t.CreatedByUserId });
        builder.HasIndex(t => new { t.TenantId, t.ClosedAt });
        // This partial index and the two like it skip rows where the key is NULL, so tickets
        // without a shift, customer or void shift add no entries.
        builder.HasIndex(t => new { t.TenantId, t.ShiftId })
            .HasFilter("\"ShiftId\" IS NOT NULL");
        builder.HasIndex(t => t.CustomerId)
            .HasFilter("\"CustomerId\" IS NOT NULL");
        builder.HasIndex(t => new { t.BranchId, t.CreatedAt })
            .HasDatabaseName("IX_tickets_Live")
            .HasFilter("\"State\" IN ('New', 'Open', 'Locked', 'Paid')");
        builder.HasIndex(t => new { t.BranchId, t.VoidedAt });
        builder.HasIndex(t => t.VoidShiftId)
            .HasDatabaseName("IX_tickets_VoidShiftId")
            .HasFilter("\"VoidShiftId\" IS NOT NULL");

        // Flags tickets whose reported sales or tax differ from their current totals.
        // Not stored: the value is computed when the row is read.
        builder.Property(t => t.SalesChanged)
            .HasComputedColumnSql(SalesChangedSql, stored: false);
        // Only rows where the virtual SalesChanged expression is true are indexed, so finding
        // changed tickets per branch avoids a table scan.
        builder.HasIndex(t => t.BranchId)
            .HasDatabaseName("IX_tickets_SalesChanged")
            .HasFilter("\"SalesChanged\"");
        // Index for querying a tenant's tickets by SoldAt.
        builder.HasIndex(t => new { t.TenantId, t.SoldAt })
            .HasDatabaseName("IX_tickets_TenantId_SoldAt");

        // Each child row holds a TicketId foreign key and has no navigation back to the ticket.
        // Deleting a ticket also deletes its order lines, payments, calculations, entity links and
        // tags.
        builder.HasMany(t => t.OrderLines).WithOne().HasForeignKey(o => o.TicketId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(t => t.Payments).WithOne().HasForeignKey(p => p.TicketId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(t => t.Calculations).WithOne().HasForeignKey(c => c.TicketId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(t => t.EntityLinks).WithOne().HasForeignKey(e => e.TicketId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(t => t.Tags).WithOne().HasForeignKey(tag => tag.TicketId).OnDelete(DeleteBehavior.Cascade);

        // Collections are exposed as IReadOnlyList; tell EF to write straight to the backing field.
        builder.Navigation(t => t.OrderLines).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Navigation(t => t.Payments).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Navigation(t => t.Calculations).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Navigation(t => t.EntityLinks).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Navigation(t => t.Tags).UsePropertyAccessMode(PropertyAccessMode.Field);

        // Optimistic concurrency: RowVersion is checked as a concurrency token on every save,
        // stored as an INTEGER column that defaults to 0 on insert.
        builder.Property(d => d.RowVersion)
            .HasColumnName("row_version")
            .HasDefaultValue(0u)
            .HasColumnType("INTEGER");
        // EF puts the original RowVersion into the WHERE clause of updates and deletes, so if
        // another context changed the row after it was read, SaveChanges throws a concurrency
        // exception.
        builder.Property(t => t.RowVersion).IsConcurrencyToken();
    }
}
