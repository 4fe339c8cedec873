/*
 * Reverts a tenant-schema migration through Entity Framework Core's Down step. Four tables are
 * dropped first, then a check constraint and an index, and finally columns are dropped from
 * tickets, tenant_settings, printers, print_jobs, print_documents and _tenant_metadata. Every step
 * deletes the stored data along with the schema object.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    public partial class AddReceiptIssuance : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rows in these tables, such as receipt issuances, sale revisions and deferred events,
            // are lost permanently. The tables are dropped in this order before any column is
            // removed.
            migrationBuilder.DropTable(
                name: "deferred_events");

            migrationBuilder.DropTable(
                name: "split_receipt_origins");

            migrationBuilder.DropTable(
                name: "receipt_issuances");

            migrationBuilder.DropTable(
                name: "sale_revisions");

            // The check constraint on printers is dropped before the DrawerKickPolicy column is
            // removed from the same table.
            migrationBuilder.DropCheckConstraint(
                name: "CK_printers_DrawerKickPolicy",
                table: "printers");

            // The IX_print_jobs_issuance index is dropped before the print_jobs columns are
            // removed, including IssuanceId.
            migrationBuilder.DropIndex(
                name: "IX_print_jobs_issuance",
                table: "print_jobs");

            // After this point the database no longer records which ticket a ticket was split
            // from.
            migrationBuilder.DropColumn(
                name: "SplitFromTicketId",
                table: "tickets");

            migrationBuilder.DropColumn(
                name: "AutoPrintRefundSlip",
                table: "tenant_settings");

            migrationBuilder.DropColumn(
                name: "AutoPrintReturnSlip",
                table: "tenant_settings");

            migrationBuilder.DropColumn(
                name: "DrawerKickPolicy",
                table: "printers");

            // The attempt, dispatch, in-flight, supersession and drawer-kick tracking columns on
            // print_jobs are dropped one at a time. Their values are not kept anywhere.
            migrationBuilder.DropColumn(
                name: "AttemptCount",
                table: "print_jobs");

            migrationBuilder.DropColumn(
                name: "AttemptToken",
                table: "print_jobs");

            migrationBuilder.DropColumn(
                name: "AttemptedAt",
                table: "print_jobs");

            migrationBuilder.DropColumn(
                name: "DeliveryUncertain",
                table: "print_jobs");

            migrationBuilder.DropColumn(
                name: "DispatchGeneration",
                table: "print_jobs");

            migrationBuilder.DropColumn(
                name: "DrawerKickSentAt",
                table: "print_jobs");

            migrationBuilder.DropColumn(
                name: "InFlightSince",
                table: "print_jobs");

            migrationBuilder.DropColumn(
                name: "IssuanceId",
                table: "print_jobs");

            migrationBuilder.DropColumn(
                name: "LateSuccessAt",
                table: "print_jobs");

            migrationBuilder.DropColumn(
                name: "OpensDrawer",
                table: "print_jobs");

            migrationBuilder.DropColumn(
                name: "SupersededAt",
                table: "print_jobs");

            migrationBuilder.DropColumn(
                name: "OncePerSale",
                table: "print_documents");

            // This is the last step, and it removes the ReceiptIssuanceSince value from
            // _tenant_metadata.
            migrationBuilder.DropColumn(
                name: "ReceiptIssuanceSince",
                table: "_tenant_metadata");
        }
    }
}
