/*
 * Rolls back the purchase-order schema by dropping the purchase_order_lines table and then the
 * purchase_orders table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Sqlite.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    public partial class AddPurchaseOrders : Migration
    {
        /// <summary>
        /// EF Core calls this when the migration is reverted.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("purchase_order_lines");
            migrationBuilder.DropTable("purchase_orders");
        }
    }
}
