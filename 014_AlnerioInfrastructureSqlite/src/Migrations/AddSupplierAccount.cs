/*
 * Undoes the supplier-account schema change by dropping the purchase invoice line, supplier
 * transaction and purchase invoice tables, then removing the two balance and ledger columns from
 * suppliers.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class AddSupplierAccount : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping each table also discards every row it holds.
            migrationBuilder.DropTable(
                name: "purchase_invoice_lines");

            migrationBuilder.DropTable(
                name: "supplier_transactions");

            migrationBuilder.DropTable(
                name: "purchase_invoices");

            // Supplier rows stay, but their stored balance and sequence values are lost.
            migrationBuilder.DropColumn(
                name: "CurrentBalance",
                table: "suppliers");

            migrationBuilder.DropColumn(
                name: "LedgerSequence",
                table: "suppliers");
        }
    }
}
