/*
 * Reverts the recipe-customization schema on the SQLite database by dropping two tables, then
 * removing the price columns added to the existing recipe and order-line tables.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20260506024854_AddRecipeCustomization")]
    public partial class AddRecipeCustomization : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these tables discards every customization and substitute-option row they
            // hold, so rolling back loses that data.
            migrationBuilder.DropTable(
                name: "order_line_recipe_customizations");

            migrationBuilder.DropTable(
                name: "recipe_substitute_options");

            // The column drops leave the product_recipes and order_lines tables in place but
            // discard the stored adjustment and total values of every row.
            migrationBuilder.DropColumn(
                name: "RemovalPriceAdjustment",
                table: "product_recipes");

            migrationBuilder.DropColumn(
                name: "CustomizationTotal",
                table: "order_lines");
        }
    }
}
