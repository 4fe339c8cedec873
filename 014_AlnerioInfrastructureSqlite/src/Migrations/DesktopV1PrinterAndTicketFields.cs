/*
 * Undoes this migration's schema changes: Down drops six tables, then removes nineteen columns
 * from nine existing tables such as tickets, printers, inventory_items and batch_stock. EF Core
 * runs Down when the database is migrated back past this migration, and any data in these tables
 * and columns is lost.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class DesktopV1PrinterAndTicketFields : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // All table drops come before the column drops, and no step here reads data, so each
            // drop depends only on the steps before it.
            migrationBuilder.DropTable(
                name: "batch_recalls");

            migrationBuilder.DropTable(
                name: "CustomerTransactions");

            migrationBuilder.DropTable(
                name: "destruction_log");

            migrationBuilder.DropTable(
                name: "printer_routings");

            migrationBuilder.DropTable(
                name: "rma_requests");

            // Customers goes after CustomerTransactions, which shares its name prefix. Keep that
            // order when editing.
            migrationBuilder.DropTable(
                name: "Customers");

            // The three ticket columns come out together, and these column drops leave every other
            // column of each table in place.
            migrationBuilder.DropColumn(
                name: "CustomerId",
                table: "tickets");

            migrationBuilder.DropColumn(
                name: "CustomerName",
                table: "tickets");

            migrationBuilder.DropColumn(
                name: "SentToKitchenAt",
                table: "tickets");

            migrationBuilder.DropColumn(
                name: "WarrantyExpiryDate",
                table: "serial_numbers");

            migrationBuilder.DropColumn(
                name: "IsReturnable",
                table: "products");

            migrationBuilder.DropColumn(
                name: "ConnectionKind",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "ConnectionTarget",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "ScopedToServer",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "IsOnAccount",
                table: "payment_methods");

            migrationBuilder.DropColumn(
                name: "SentAt",
                table: "order_lines");

            migrationBuilder.DropColumn(
                name: "ExpiryReminderDays",
                table: "inventory_items");

            migrationBuilder.DropColumn(
                name: "IsControlledSubstance",
                table: "inventory_items");

            migrationBuilder.DropColumn(
                name: "StorageLocation",
                table: "inventory_items");

            migrationBuilder.DropColumn(
                name: "WarrantyPeriodMonths",
                table: "inventory_items");

            migrationBuilder.DropColumn(
                name: "RefundAmount",
                table: "customer_returns");

            migrationBuilder.DropColumn(
                name: "RefundMethod",
                table: "customer_returns");

            // RmaRequestId goes after rma_requests is already dropped. RefundAmount and
            // RefundMethod on the same table go with it.
            migrationBuilder.DropColumn(
                name: "RmaRequestId",
                table: "customer_returns");

            migrationBuilder.DropColumn(
                name: "LotNumber",
                table: "batch_stock");

            // This is the last step, so after it the batch_stock table no longer has LotNumber or
            // ManufacturerName.
            migrationBuilder.DropColumn(
                name: "ManufacturerName",
                table: "batch_stock");
        }
    }
}
