/*
 * Undoes a schema change in the SQLite store: Down removes four tables, then strips the price-list
 * and menu id columns from ticket_timers, order_lines and departments.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class AddPriceListsAndMenus : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The two entry tables are dropped first, before menus and price_lists, the tables
            // their names pair with.
            migrationBuilder.DropTable(
                name: "menu_entries");

            migrationBuilder.DropTable(
                name: "price_list_entries");

            migrationBuilder.DropTable(
                name: "menus");

            migrationBuilder.DropTable(
                name: "price_lists");

            // Column removal comes after all table drops. The departments table loses both MenuId
            // and PriceListId.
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
