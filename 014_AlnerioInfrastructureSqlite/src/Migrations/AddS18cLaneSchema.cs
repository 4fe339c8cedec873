/*
 * Schema migration that adds a sale timestamp to tickets, fills it from existing payment and close
 * data, and adds a refund setting plus a computed flag for tickets whose totals differ from what
 * was reported. Up drops the old composite index before creating the narrower filtered indexes,
 * and Down removes everything it added and then rebuilds that old index.
 */
using System;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

using Alnerio.Infrastructure.Sqlite.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261028153841_AddS18cLaneSchema")]
    public partial class AddS18cLaneSchema : Migration
    {
        /// <summary>
        /// Sets SoldAt to the earlier of the latest positive payment and ClosedAt, or to whichever
        /// one exists, else CreatedAt. For example, payment at 10:05 and close at 10:00 gives
        /// 10:00. Only unset Paid or Closed tickets, or non-voided tickets already in a Z report,
        /// are touched.
        /// </summary>
        public const string SoldAtBackfillSql =
            "UPDATE \"tickets\" SET \"SoldAt\" = COALESCE(MIN(COALESCE((SELECT MAX(p.\"PaidAt\") FROM \"payments\" AS p WHERE p.\"TicketId\" = \"tickets\".\"Id\" AND CAST(p.\"Amount\" AS REAL) > 0), \"ClosedAt\"), COALESCE(\"ClosedAt\", (SELECT MAX(p.\"PaidAt\") FROM \"payments\" AS p WHERE p.\"TicketId\" = \"tickets\".\"Id\" AND CAST(p.\"Amount\" AS REAL) > 0))), \"CreatedAt\") "
            + "WHERE \"SoldAt\" IS NULL AND (\"State\" IN ('Paid', 'Closed') OR (\"ReportedInZ\" = 1 AND \"State\" <> 'Voided'));";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_tickets_ChangedSales",
                table: "tickets");

            migrationBuilder.AddColumn<DateTime>(
                name: "SoldAt",
                table: "tickets",
                type: "TEXT",
                nullable: true);

            // Must run after SoldAt is added, or the UPDATE has no column to write.
            migrationBuilder.Sql(SoldAtBackfillSql);

            // Existing tenant rows receive true through the default.
            migrationBuilder.AddColumn<bool>(
                name: "RefundReasonRequired",
                table: "tenant_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            // Paid or Closed tickets are flagged when totals or tax differ from reported values,
            // for example GrandTotal 12.50 against ReportedSales 10.00. Other states are flagged
            // when any sales or tax was reported at all.
            migrationBuilder.AddColumn<bool>(
                name: "SalesChanged",
                table: "tickets",
                type: "INTEGER",
                nullable: false,
                computedColumnSql: "CASE WHEN \"State\" IN ('Paid', 'Closed') THEN (CAST(\"GrandTotal\" AS REAL) <> CAST(\"ReportedSales\" AS REAL) OR CAST(\"TotalTax\" AS REAL) <> CAST(\"ReportedTax\" AS REAL)) ELSE (CAST(\"ReportedSales\" AS REAL) <> 0 OR CAST(\"ReportedTax\" AS REAL) <> 0) END",
                stored: false);

            // Indexes only flagged rows, keyed by branch.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_SalesChanged",
                table: "tickets",
                column: "BranchId",
                filter: "\"SalesChanged\"");

            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_SoldAt",
                table: "tickets",
                columns: new[] { "TenantId", "SoldAt" });

            // Covers only payments with no ShiftId, ordered by PaidAt.
            migrationBuilder.CreateIndex(
                name: "IX_payments_NoDrawer",
                table: "payments",
                column: "PaidAt",
                filter: "\"ShiftId\" IS NULL");
        }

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

            // Backfilled SoldAt values are lost and are not restored by running Up again.
            migrationBuilder.DropColumn(
                name: "SoldAt",
                table: "tickets");

            migrationBuilder.DropColumn(
                name: "RefundReasonRequired",
                table: "tenant_settings");

            // Rebuilt last, after the added indexes and columns are gone.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_ChangedSales",
                table: "tickets",
                columns: new[] { "BranchId", "State", "GrandTotal", "ReportedSales", "TotalTax", "ReportedTax" });
        }
    }
}
