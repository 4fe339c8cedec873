/*
 * Rolls back this migration by dropping both supplier return tables and the ReceivedBaseQuantity
 * column from purchase invoice lines.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    public partial class AddSupplierReturns : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The line table is dropped before supplier_returns, so any reference from lines to
            // returns cannot block the drop.
            migrationBuilder.DropTable(
                name: "supplier_return_lines");

            migrationBuilder.DropTable(
                name: "supplier_returns");

            migrationBuilder.DropColumn(
                name: "ReceivedBaseQuantity",
                table: "purchase_invoice_lines");
        }
    }
}
