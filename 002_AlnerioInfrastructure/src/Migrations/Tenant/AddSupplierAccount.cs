/*
 * Reverses the supplier-account migration by dropping its three tables and two supplier columns,
 * then putting back the narrower stock_movements ReferenceType check. Steps run in the order
 * written, and the check must be dropped before it can be re-created under the same name.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <summary>
    /// The supplier account as its own subsystem.
    /// Adds the purchase_invoices/purchase_invoice_lines/supplier_transactions
    /// tables and the expanded stock_movements.ReferenceType CHECK.
    /// </summary>
    public partial class AddSupplierAccount : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The line and transaction tables are dropped before purchase_invoices, so no table
            // still in place can point at it.
            migrationBuilder.DropTable(
                name: "purchase_invoice_lines");

            migrationBuilder.DropTable(
                name: "supplier_transactions");

            migrationBuilder.DropTable(
                name: "purchase_invoices");

            migrationBuilder.DropCheckConstraint(
                name: "CK_stock_movements_ReferenceType",
                table: "stock_movements");

            // Any stored balances and ledger counters on suppliers are lost, not archived.
            migrationBuilder.DropColumn(
                name: "CurrentBalance",
                table: "suppliers");

            migrationBuilder.DropColumn(
                name: "LedgerSequence",
                table: "suppliers");

            // PostgreSQL checks existing rows when adding this constraint, so a stock movement
            // whose ReferenceType is outside this list makes the rollback fail. NULL stays
            // allowed.
            migrationBuilder.AddCheckConstraint(
                name: "CK_stock_movements_ReferenceType",
                table: "stock_movements",
                sql: "\"ReferenceType\" IN ('Ticket', 'Receipt', 'Adjustment', 'Transfer', 'Waste', 'Reconciliation', 'PurchaseOrder', 'CustomerReturn', 'StockCount') OR \"ReferenceType\" IS NULL");
        }
    }
}
