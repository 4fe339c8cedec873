using System;
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    // Adds Payment.NoDrawerShiftId so the Y-report reclaim can book
    // an already-settled tendered or refunded no-drawer Payment into the
    // closed shift through an additive claim column. NoDrawerShiftId is
    // reporting-only provenance on a no-drawer bucket.
    public partial class AddS18cNoDrawerClaim : Migration
    {
        // Backfill — additive nullable column + partial index; the backfill
        // only touches NoDrawer rows that are already settled (PaidAt <=
        // MAX(closed shift ClosedAt on the same branch)), stamped with the
        // no-valid-shift sentinel (Guid.Empty). No-claim (no closed shift
        // yet) rows stay NULL. Public so tests can execute the exact
        // shipped SQL.
        public const string SettledBackfillSql = """UPDATE payments SET "NoDrawerShiftId" = '00000000-0000-0000-0000-000000000000' WHERE "ShiftId" IS NULL AND "PaidAt" <= (SELECT MAX(s."ClosedAt") FROM tickets AS t JOIN shifts AS s ON s."BranchId" = t."BranchId" WHERE t."Id" = payments."TicketId" AND s."Status" = 'Closed')""";

        /// <summary>
        /// Order matters: the old index is dropped first, then the column is added and back-filled,
        /// and only then are the new filtered indexes built. Both new filters read NoDrawerShiftId,
        /// so that column has to exist before they are created.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The earlier partial index is superseded by the narrower
            // NoDrawerUnclaimed index below.
            migrationBuilder.DropIndex(
                name: "IX_payments_NoDrawer",
                table: "payments");

            // The column is nullable, so existing rows start as NULL. NULL means the payment is
            // unclaimed, and it stays that way until the backfill or a later claim sets it.
            migrationBuilder.AddColumn<Guid>(
                name: "NoDrawerShiftId",
                table: "payments",
                type: "TEXT",
                nullable: true);

            // This must run before IX_payments_NoDrawerUnclaimed is created. It drops settled rows
            // out of that index's filter, leaving only payments with no closed shift on their
            // branch at or after PaidAt.
            migrationBuilder.Sql(SettledBackfillSql);

            // Claim lookup — the partial index carries the claim column
            // itself.
            migrationBuilder.CreateIndex(
                name: "IX_payments_NoDrawerShiftId",
                table: "payments",
                column: "NoDrawerShiftId",
                filter: "\"NoDrawerShiftId\" IS NOT NULL");

            // Unclaimed no-drawer payments, by PaidAt.
            migrationBuilder.CreateIndex(
                name: "IX_payments_NoDrawerUnclaimed",
                table: "payments",
                column: "PaidAt",
                filter: "\"ShiftId\" IS NULL AND \"NoDrawerShiftId\" IS NULL");
        }

        /// <summary>
        /// Down reverses Up in the opposite order. Rolling back discards every claim and the
        /// Guid.Empty stamps, since they live only in the dropped column.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_payments_NoDrawerShiftId",
                table: "payments");

            migrationBuilder.DropIndex(
                name: "IX_payments_NoDrawerUnclaimed",
                table: "payments");

            // Both indexes that reference the column are dropped above, so the column can go. With
            // no index left depending on it, this rebuild avoids failing.
            migrationBuilder.DropColumn(name: "NoDrawerShiftId", table: "payments");

            // This restores the earlier, broader partial index, which covers every no-drawer
            // payment whether or not it was claimed.
            migrationBuilder.CreateIndex(
                name: "IX_payments_NoDrawer",
                table: "payments",
                column: "PaidAt",
                filter: "\"ShiftId\" IS NULL");
        }
    }
}
