/*
 * Maps the Ticket aggregate to the "tickets" table. It sets column precision, lengths and
 * defaults, stores Details in the ticket row, and keeps a stored SalesChanged flag computed from
 * the reported totals. It also adds unique and filtered indexes, makes the order lines, payments,
 * calculations, entity links and tags cascade-delete children, and uses PostgreSQL's xmin as the
 * optimistic concurrency token.
 */
using Alnerio.Domain.POS.Aggregates;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

/// <summary>
/// EF Core 配置：Ticket 主表 + Details owned + 3 個 1:N（OrderLines/Payments/Calculations）+ Tags + EntityLinks。
/// </summary>
public class TicketConfiguration : IEntityTypeConfiguration<Ticket>
{
    /// <summary>
    /// The flag compares reported figures with the ticket's totals. For Paid or Closed tickets it
    /// is true when they differ: GrandTotal 100 with ReportedSales 100 but TotalTax 5 with
    /// ReportedTax 4 gives true. For any other state, any nonzero reported figure gives true, for
    /// example a Voided ticket still carrying ReportedSales 100.
    /// </summary>
    public const string SalesChangedSql =
        "CASE WHEN \"State\" IN ('Paid', 'Closed') THEN (\"GrandTotal\" <> \"ReportedSales\" OR \"TotalTax\" <> \"ReportedTax\") ELSE (\"ReportedSales\" <> 0 OR \"ReportedTax\" <> 0) END";

    public void Configure(EntityTypeBuilder<Ticket> builder)
    {
        // The database rejects any State outside this list, so a new state needs this constraint,
        // SalesChangedSql and the IX_tickets_Live filter changed together.
        builder.ToTable("tickets", t => t.HasCheckConstraint("CK_tickets_State",
            "\"State\" IN ('New', 'Open', 'Locked', 'Paid', 'Closed', 'Voided')"));

        builder.HasKey(t => t.Id);
        builder.Ignore(t => t.DomainEvents);

        builder.Property(t => t.TenantId).IsRequired();
        builder.Property(t => t.BranchId).IsRequired();
        builder.Property(t => t.State).IsRequired().HasMaxLength(50);
        builder.Property(t => t.Currency).IsRequired().HasMaxLength(10);
        builder.Property(t => t.Subtotal).HasPrecision(18, 4);
        builder.Property(t => t.TotalTax).HasPrecision(18, 4);
        builder.Property(t => t.TotalDiscount).HasPrecision(18, 4);
        builder.Property(t => t.GrandTotal).HasPrecision(18, 4);
        // Defaults of 0 keep these columns non-null on insert, so the SalesChanged comparisons
        // never meet a null.
        builder.Property(t => t.ReportedSales).HasPrecision(18, 4).HasDefaultValue(0m);
        builder.Property(t => t.VoidedTotal).HasPrecision(18, 4).HasDefaultValue(0m);
        builder.Property(t => t.ReportedTax).HasPrecision(18, 4).HasDefaultValue(0m);
        builder.Property(t => t.TotalPaid).HasPrecision(18, 4);
        builder.Property(t => t.RemainingBalance).HasPrecision(18, 4);

        builder.Property(t => t.CustomerId);
        builder.Property(t => t.CustomerName).HasMaxLength(200);

        builder.Property(t => t.TicketTypeId).IsRequired();
        builder.HasIndex(t => new { t.TenantId, t.TicketTypeId });

        builder.Property(t => t.DepartmentId);

        builder.Property(t => t.EntryEntityLinkId);
        builder.Property(t => t.SplitFromTicketId);
        builder.HasIndex(t => new { t.TenantId, t.DepartmentId, t.State });

        // The owned Details values live as prefixed columns in the tickets row, not in a separate
        // table.
        builder.OwnsOne(t => t.Details, details =>
        {
            details.Property(d => d.ScheduledAt).HasColumnName("details_scheduled_at");
            details.Property(d => d.DeliveryAddress).HasColumnName("details_delivery_address").HasMaxLength(500);
            details.Property(d => d.RequiresCustomerSnapshot).HasColumnName("details_requires_customer").IsRequired();
            details.Property(d => d.RequiresAddressSnapshot).HasColumnName("details_requires_address").IsRequired();
            details.Property(d => d.RequiresScheduledAtSnapshot).HasColumnName("details_requires_scheduled_at").IsRequired();
            // The Guid list is converted into one column. The comparer lets change tracking see
            // edits inside the list, and the empty-array default fills rows that have no ids.
            details.Property(d => d.RequiredEntityTypeIds).HasColumnName("details_required_entity_type_ids")
                   .HasConversion(GuidListConversion.Converter, GuidListConversion.Comparer).IsRequired()
                   .HasDefaultValue(Array.Empty<Guid>());
        });

        builder.HasIndex(t => new { t.TenantId, t.BranchId, t.State });
        // Two tickets in one tenant can never share a ticket number under the same numerator and
        // period key.
        builder.HasIndex(t => new { t.TenantId, t.TicketNumeratorId, t.PeriodKey, t.TicketNumber })
               .IsUnique()
               .HasDatabaseName("ix_tickets_numbering_unique");
        builder.Property(t => t.PeriodKey).HasMaxLength(10).IsRequired();
        builder.Property(t => t.DisplayNumber).HasMaxLength(32).IsRequired();
        builder.Property(t => t.TicketNumeratorId).IsRequired();

        builder.HasIndex(t => new { t.TenantId, t.DisplayNumber });

        // Restrict blocks deleting a numerator while any ticket still references it.
        builder.HasOne<Alnerio.Domain.Settings.Entities.TicketNumerator>()
               .WithMany()
               .HasForeignKey(t => t.TicketNumeratorId)
               .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(t => new { t.TenantId, t.CreatedAt });
        builder.HasIndex(t => new { t.TenantId, t.State, t.CreatedAt });
        builder.HasIndex(t => new { t.TenantId, t.CreatedByUserId });
        builder.HasIndex(t => t.CustomerId).HasFilter("\"CustomerId\" IS NOT NULL");
        // This partial index holds only live tickets (not Closed or Voided). A query can use it
        // only when its State predicate falls within this filter.
        builder.HasIndex(t => new { t.BranchId, t.CreatedAt })
               .HasDatabaseName("IX_tickets_Live")
               .HasFilter("\"State\" IN ('New', 'Open', 'Locked', 'Paid')");

        builder.HasIndex(t => new { t.TenantId, t.ClosedAt });
        builder.HasIndex(t => new { t.TenantId, t.ShiftId }).HasFilter("\"ShiftId\" IS NOT NULL");
        builder.HasIndex(t => new { t.BranchId, t.VoidedAt });
        builder.HasIndex(t => t.VoidShiftId).HasDatabaseName("IX_tickets_VoidShiftId").HasFilter("\"VoidShiftId\" IS NOT NULL");
        // Stored means the database recomputes the value on every insert or update. The
        // application only reads it.
        builder.Property(t => t.SalesChanged)
               .HasComputedColumnSql(SalesChangedSql, stored: true);
        // Partial index over only the flagged tickets, so a per-branch lookup of changed sales
        // stays small.
        builder.HasIndex(t => t.BranchId)
               .HasFilter("\"SalesChanged\"")
               .HasDatabaseName("IX_tickets_SalesChanged");

        builder.HasIndex(t => new { t.TenantId, t.SoldAt })
               .HasDatabaseName("IX_tickets_TenantId_SoldAt");

        // Deleting a ticket deletes its order lines, payments, calculations, entity links and tags
        // in the database.
        builder.HasMany(t => t.OrderLines).WithOne().HasForeignKey(o => o.TicketId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(t => t.Payments).WithOne().HasForeignKey(p => p.TicketId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(t => t.Calculations).WithOne().HasForeignKey(c => c.TicketId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(t => t.EntityLinks).WithOne().HasForeignKey(e => e.TicketId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(t => t.Tags).WithOne().HasForeignKey(tag => tag.TicketId).OnDelete(DeleteBehavior.Cascade);

        // EF reads and writes the backing fields directly, bypassing the collection properties.
        builder.Navigation(t => t.OrderLines).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Navigation(t => t.Payments).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Navigation(t => t.Calculations).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Navigation(t => t.EntityLinks).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Navigation(t => t.Tags).UsePropertyAccessMode(PropertyAccessMode.Field);

        // xmin is PostgreSQL's per-row transaction id. An update sends the value read earlier in
        // its WHERE clause. If another write changed the row in between, no row matches and EF
        // raises a concurrency exception.
        builder.Property(t => t.RowVersion)
               .HasColumnName("xmin")
               .HasColumnType("xid")
               .ValueGeneratedOnAddOrUpdate()
               .IsConcurrencyToken();
    }
}
