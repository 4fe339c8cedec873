/*
 * Undoes the supplier-returns schema change: drops both supplier return tables, removes
 * ReceivedBaseQuantity from purchase invoice lines, and puts back the stock movement
 * reference-type check with its older list of values.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    public partial class AddSupplierReturns : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the line table first removes any reference it holds to supplier_returns
            // before that table goes.
            migrationBuilder.DropTable(
                name: "supplier_return_lines");

            migrationBuilder.DropTable(
                name: "supplier_returns");

            migrationBuilder.DropCheckConstraint(
                name: "CK_stock_movements_ReferenceType",
                table: "stock_movements");

            migrationBuilder.DropColumn(
                name: "ReceivedBaseQuantity",
                table: "purchase_invoice_lines");

            // A check constraint cannot be edited in place, so it is dropped and recreated;
            // existing rows with other ReferenceType values would make this step fail.
            migrationBuilder.AddCheckConstraint(
                name: "CK_stock_movements_ReferenceType",
                table: "stock_movements",
                sql: "\"ReferenceType\" IN ('Ticket', 'Receipt', 'Adjustment', 'Transfer', 'Waste', 'Reconciliation', 'PurchaseOrder', 'CustomerReturn', 'StockCount', 'PurchaseInvoice') OR \"ReferenceType\" IS NULL");
        }
    }
}
