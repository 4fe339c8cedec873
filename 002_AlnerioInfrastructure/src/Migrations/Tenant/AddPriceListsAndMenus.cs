/*
 * Reverts the tenant schema change for price lists and menus: Down drops four tables, then removes
 * the PriceListId and MenuId columns from ticket_timers, order_lines and departments.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    public partial class AddPriceListsAndMenus : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The entry tables are dropped before the menus and price_lists tables they are named
            // after.
            migrationBuilder.DropTable(
                name: "menu_entries");

            migrationBuilder.DropTable(
                name: "price_list_entries");

            migrationBuilder.DropTable(
                name: "menus");

            migrationBuilder.DropTable(
                name: "price_lists");

            // Column removals run only after all four tables are gone; departments loses two
            // columns, MenuId and PriceListId.
            migrationBuilder.DropColumn(
                name: "PriceListId",
                table: "ticket_timers");

            migrationBuilder.DropColumn(
                name: "PriceListId",
                table: "order_lines");

            migrationBuilder.DropColumn(
                name: "MenuId",
                table: "departments");

            migrationBuilder.DropColumn(
                name: "PriceListId",
                table: "departments");
        }
    }
}
