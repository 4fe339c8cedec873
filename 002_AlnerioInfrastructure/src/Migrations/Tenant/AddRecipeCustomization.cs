/*
 * Rolls a tenant database schema back by dropping two tables, then removing one column each from
 * product_recipes and order_lines; Entity Framework Core runs Down when this migration is
 * reverted.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    public partial class AddRecipeCustomization : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards all stored customization rows, so a rollback loses that
            // data.
            migrationBuilder.DropTable(
                name: "order_line_recipe_customizations");

            migrationBuilder.DropTable(
                name: "recipe_substitute_options");

            // Existing recipe and order line rows remain; only these column values are lost.
            migrationBuilder.DropColumn(
                name: "RemovalPriceAdjustment",
                table: "product_recipes");

            migrationBuilder.DropColumn(
                name: "CustomizationTotal",
                table: "order_lines");
        }
    }
}
