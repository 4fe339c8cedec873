/*
 * EF Core migration that adds sold-by and unit columns to the products, order_lines and
 * kds_order_lines tables. Up adds six non-nullable columns, each with a default, so rows already
 * in those tables get a value. Down drops the same six columns. The DbContext and Migration
 * attributes bind it to SqliteDbContext and fix its place in the migration order.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <summary>
    /// Variable-weight produce: a product carries a SoldBy behaviour plus its
    /// inventory-unit factor and QuantityDecimals. Every sale line carries the
    /// unit it was sold in (UnitCode). All additive with safe defaults;
    /// existing rows back-fill to unit/each.
    /// </summary>
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261016062401_AddProductSoldBy")]
    public partial class AddProductSoldBy : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A non-nullable column added to a table that already has rows needs a default.
            // Existing products therefore get 1000000 here, and later inserts that leave the
            // column out get it too.
            migrationBuilder.AddColumn<long>(
                name: "InventoryUnitFactor",
                table: "products",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1000000L);

            migrationBuilder.AddColumn<int>(
                name: "QuantityDecimals",
                table: "products",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // SoldBy and QuantityDecimals both default to 0, so an existing product keeps a zero
            // value until the application sets one.
            migrationBuilder.AddColumn<int>(
                name: "SoldBy",
                table: "products",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // The 8-character maxLength is recorded in the model metadata; a SQLite TEXT column
            // does not itself reject longer strings.
            migrationBuilder.AddColumn<string>(
                name: "UnitCode",
                table: "products",
                type: "TEXT",
                maxLength: 8,
                nullable: false,
                defaultValue: "EA");

            // order_lines and kds_order_lines get the same definition as products, so the unit
            // stored on a line matches the product column's shape.
            migrationBuilder.AddColumn<string>(
                name: "UnitCode",
                table: "order_lines",
                type: "TEXT",
                maxLength: 8,
                nullable: false,
                defaultValue: "EA");

            migrationBuilder.AddColumn<string>(
                name: "UnitCode",
                table: "kds_order_lines",
                type: "TEXT",
                maxLength: 8,
                nullable: false,
                defaultValue: "EA");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards whatever values they hold, so reverting loses every
            // unit code, factor and decimal setting recorded since Up ran.
            migrationBuilder.DropColumn(
                name: "InventoryUnitFactor",
                table: "products");

            migrationBuilder.DropColumn(
                name: "QuantityDecimals",
                table: "products");

            migrationBuilder.DropColumn(
                name: "SoldBy",
                table: "products");

            migrationBuilder.DropColumn(
                name: "UnitCode",
                table: "products");

            migrationBuilder.DropColumn(
                name: "UnitCode",
                table: "order_lines");

            // Drops follow the same table order as Up's additions.
            migrationBuilder.DropColumn(
                name: "UnitCode",
                table: "kds_order_lines");
        }
    }
}
