using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <summary>
    /// The no-drawer claim. Adds the <c>Payment.NoDrawerShiftId</c> claim column,
    /// replaces the index <c>IX_payments_NoDrawer</c> with the claim index <c>IX_payments_NoDrawerShiftId</c>
    /// (partial WHERE <c>"NoDrawerShiftId" IS NOT NULL</c>), and adds
    /// the unclaimed backlog index <c>IX_payments_NoDrawerUnclaimed</c>
    /// (partial WHERE <c>"ShiftId" IS NULL AND "NoDrawerShiftId" IS NULL</c>).
    ///
    /// The <c>Payment.ShiftId</c> column is untouched.
    ///
    /// The backfill SQL is a data-only update. It writes the sentinel only where
    /// <c>ShiftId</c> IS NULL AND <c>PaidAt</c> is at or before the latest close of a closed shift
    /// in the ticket's branch, never overwrites ShiftId, and never touches PaidAt/UpdatedAt/RowVersion.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Alnerio.Infrastructure.Persistence.TenantDbContext))]
    [Migration("20261028202723_AddS18cNoDrawerClaim")]
    public partial class AddS18cNoDrawerClaim : Migration
    {
        /// <summary>
        /// The backfill. For each unclaimed, settled, no-drawer row (<c>ShiftId IS NULL</c> AND
        /// <c>PaidAt</c> at/before the latest <c>ClosedAt</c> of a closed shift in the ticket's branch),
        /// stamp the sentinel <c>NoDrawerShiftId</c>. Re-running it writes the same value again.
        /// </summary>
        public const string SettledBackfillSql =
            "UPDATE payments SET \"NoDrawerShiftId\" = '00000000-0000-0000-0000-000000000000' " +
            "WHERE \"ShiftId\" IS NULL AND \"PaidAt\" <= (" +
            "SELECT MAX(s.\"ClosedAt\") FROM tickets AS t " +
            "JOIN shifts AS s ON s.\"BranchId\" = t.\"BranchId\" " +
            "WHERE t.\"Id\" = payments.\"TicketId\" AND s.\"Status\" = 'Closed')";

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old partial index (PaidAt where ShiftId IS NULL) is dropped first because
            // IX_payments_NoDrawerUnclaimed replaces it with a narrower filter that also excludes
            // claimed rows.
            migrationBuilder.DropIndex(
                name: "IX_payments_NoDrawer",
                table: "payments");

            // Nullable with no default, so every existing row starts unclaimed (NULL) and only the
            // backfill below stamps the sentinel.
            migrationBuilder.AddColumn<Guid>(
                name: "NoDrawerShiftId",
                table: "payments",
                type: "uuid",
                nullable: true);

            // Backfill: stamps the sentinel only on unclaimed settled rows.
            migrationBuilder.Sql(SettledBackfillSql);

            // Created after the backfill, so the index is built once over the stamped rows instead
            // of being maintained row by row during the UPDATE.
            migrationBuilder.CreateIndex(
                name: "IX_payments_NoDrawerShiftId",
                table: "payments",
                column: "NoDrawerShiftId",
                filter: "\"NoDrawerShiftId\" IS NOT NULL");

            // Covers only the backlog still waiting for a claim: no shift and no claim. A row
            // stamped by the backfill drops out of this index.
            migrationBuilder.CreateIndex(
                name: "IX_payments_NoDrawerUnclaimed",
                table: "payments",
                column: "PaidAt",
                filter: "\"ShiftId\" IS NULL AND \"NoDrawerShiftId\" IS NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both new indexes must go before the column they reference is dropped.
            migrationBuilder.DropIndex(
                name: "IX_payments_NoDrawerShiftId",
                table: "payments");

            migrationBuilder.DropIndex(
                name: "IX_payments_NoDrawerUnclaimed",
                table: "payments");

            // Dropping the column discards every claim, sentinel or real. A later Up restores only
            // the sentinel, and only on rows the backfill condition matches again.
            migrationBuilder.DropColumn(
                name: "NoDrawerShiftId",
                table: "payments");

            // Recreated last with its original filter, restoring the pre-migration schema.
            migrationBuilder.CreateIndex(
                name: "IX_payments_NoDrawer",
                table: "payments",
                column: "PaidAt",
                filter: "\"ShiftId\" IS NULL");
        }
    }
}
