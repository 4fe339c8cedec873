using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <summary>
    /// This is a schema-only migration. It adds the
    /// denormalized current-sales columns on tickets and their indexes. It also adds the
    /// tenant_settings.RefundReasonRequired column.
    ///
    /// Down() is the inverse of Up. It uses explicit per-index DropIndex calls and explicit
    /// DropColumn calls, then restores the superseded IX_tickets_ChangedSales index.
    /// </summary>
    [DbContext(typeof(Alnerio.Infrastructure.Persistence.TenantDbContext))]
    [Migration("20261028153828_AddS18cLaneSchema")]
    public partial class AddS18cLaneSchema : Migration
    {
        /// <summary>
        /// The SoldAt backfill for existing tickets. It runs only where SoldAt is still NULL.
        /// It covers tickets that are Paid or Closed, and tickets already reported in a Z that
        /// are not Voided. The stamp is the earlier of the latest positive payment's PaidAt and
        /// ClosedAt. If both are missing, it falls back to CreatedAt.
        /// </summary>
        public const string SoldAtBackfillSql =
            "UPDATE tickets AS t SET \"SoldAt\" = COALESCE(LEAST((SELECT MAX(p.\"PaidAt\") FROM payments AS p WHERE p.\"TicketId\" = t.\"Id\" AND p.\"Amount\" > 0), t.\"ClosedAt\"), t.\"CreatedAt\") WHERE t.\"SoldAt\" IS NULL AND (t.\"State\" IN ('Paid', 'Closed') OR (t.\"ReportedInZ\" = TRUE AND t.\"State\" <> 'Voided'));";

        /// <summary>
        /// The backfill must run after SoldAt is added, since the UPDATE writes that column.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The earlier changed-sales index is dropped. The stored SalesChanged flag and its
            // filtered BranchId index below supersede it.
            migrationBuilder.DropIndex(
                name: "IX_tickets_ChangedSales",
                table: "tickets");

            // Added nullable so existing rows are valid before the backfill; tickets outside the
            // backfill's state conditions keep NULL.
            migrationBuilder.AddColumn<DateTime>(
                name: "SoldAt",
                table: "tickets",
                type: "timestamp with time zone",
                nullable: true);

            // Backfill SoldAt for existing tickets using the SQL literal above.
            migrationBuilder.Sql(SoldAtBackfillSql);

            // Existing tenants get true, so refund reasons become required for them immediately,
            // not only for new tenants.
            migrationBuilder.AddColumn<bool>(
                name: "RefundReasonRequired",
                table: "tenant_settings",
                type: "boolean",
                nullable: false,
                defaultValue: true);

            // Stored computed flag: PostgreSQL recomputes it on every row write, so it cannot be
            // set directly. Paid or Closed tickets are flagged when totals differ from reported
            // values; any other state is flagged when anything was reported at all, e.g. a Voided
            // ticket with ReportedSales 12.50.
            migrationBuilder.AddColumn<bool>(
                name: "SalesChanged",
                table: "tickets",
                type: "boolean",
                nullable: false,
                computedColumnSql: "CASE WHEN \"State\" IN ('Paid', 'Closed') THEN (\"GrandTotal\" <> \"ReportedSales\" OR \"TotalTax\" <> \"ReportedTax\") ELSE (\"ReportedSales\" <> 0 OR \"ReportedTax\" <> 0) END",
                stored: true);

            // Partial index on BranchId covering only flagged rows, so it stays small while most
            // tickets match their totals. Queries must filter on SalesChanged for the planner to
            // use it.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_SalesChanged",
                table: "tickets",
                column: "BranchId",
                filter: "\"SalesChanged\"");

            // Supports per-tenant SoldAt range queries; rows still NULL in SoldAt are indexed too.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_SoldAt",
                table: "tickets",
                columns: new[] { "TenantId", "SoldAt" });

            // Partial index over payments with no ShiftId, ordered by PaidAt; queries need the
            // same ShiftId IS NULL condition to use it.
            migrationBuilder.CreateIndex(
                name: "IX_payments_NoDrawer",
                table: "payments",
                column: "PaidAt",
                filter: "\"ShiftId\" IS NULL");
        }

        /// <summary>
        /// SalesChanged and its index are dropped before the columns they depend on. Backfilled
        /// SoldAt values are lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_tickets_SalesChanged",
                table: "tickets");

            migrationBuilder.DropIndex(
                name: "IX_tickets_TenantId_SoldAt",
                table: "tickets");

            migrationBuilder.DropIndex(
                name: "IX_payments_NoDrawer",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "SalesChanged",
                table: "tickets");

            migrationBuilder.DropColumn(
                name: "SoldAt",
                table: "tickets");

            migrationBuilder.DropColumn(
                name: "RefundReasonRequired",
                table: "tenant_settings");

            // Restore the earlier changed-sales index.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_ChangedSales",
                table: "tickets",
                columns: new[] { "BranchId", "State", "GrandTotal", "ReportedSales", "TotalTax", "ReportedTax" });
        }
    }
}
