/*
 * Reverses this migration's schema changes on SQLite. It first drops four tables and the
 * print_jobs index, then drops columns from tickets, tenant_settings, printers, print_jobs,
 * print_documents and _tenant_metadata. The index goes before any column so no index still refers
 * to a column being removed.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    public partial class AddReceiptIssuance : Migration
    {
        /// <summary>
        /// Runs when the database is rolled back past this migration, and the data in every dropped
        /// table and column is discarded rather than kept.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "deferred_events");
            migrationBuilder.DropTable(name: "split_receipt_origins");
            migrationBuilder.DropTable(name: "receipt_issuances");
            migrationBuilder.DropTable(name: "sale_revisions");
            // Dropped before the print_jobs columns below, since SQLite will not remove a column
            // that an index still covers.
            migrationBuilder.DropIndex(name: "IX_print_jobs_issuance",
                table: "print_jobs");
            migrationBuilder.DropColumn(name: "SplitFromTicketId", table: "tickets");
            migrationBuilder.DropColumn(name: "AutoPrintRefundSlip", table: "tenant_settings");
            migrationBuilder.DropColumn(name: "AutoPrintReturnSlip", table: "tenant_settings");
            migrationBuilder.DropColumn(name: "DrawerKickPolicy", table: "printers");
            migrationBuilder.DropColumn(name: "AttemptCount", table: "print_jobs");
            migrationBuilder.DropColumn(name: "AttemptToken", table: "print_jobs");
            migrationBuilder.DropColumn(name: "AttemptedAt", table: "print_jobs");
            migrationBuilder.DropColumn(name: "DeliveryUncertain", table: "print_jobs");
            migrationBuilder.DropColumn(name: "DispatchGeneration", table: "print_jobs");
            migrationBuilder.DropColumn(name: "DrawerKickSentAt", table: "print_jobs");
            migrationBuilder.DropColumn(name: "InFlightSince", table: "print_jobs");
            migrationBuilder.DropColumn(name: "IssuanceId", table: "print_jobs");
            migrationBuilder.DropColumn(name: "LateSuccessAt", table: "print_jobs");
            migrationBuilder.DropColumn(name: "OpensDrawer", table: "print_jobs");
            migrationBuilder.DropColumn(name: "SupersededAt", table: "print_jobs");
            migrationBuilder.DropColumn(name: "OncePerSale", table: "print_documents");
            // The stored value for each tenant is lost with the column.
            migrationBuilder.DropColumn(name: "ReceiptIssuanceSince", table: "_tenant_metadata");
        }
    }
}
