/*
 * EF Core migration for the tenant database that adds selling-unit columns to the products table
 * and a UnitCode column to the order_lines and kds_order_lines tables. Up adds every column as
 * non-nullable with a default so existing rows are filled in, then limits SoldBy to the values 0,
 * 1 and 2. Down drops that constraint before it removes the columns.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

/// <inheritdoc />
[DbContext(typeof(TenantDbContext))]
[Migration("20261016062353_AddProductSoldBy")]
public partial class AddProductSoldBy : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // numeric(18,6) keeps six digits after the decimal point and twelve before it, so a factor
        // such as 0.001 is stored exactly; existing rows get 1.
        migrationBuilder.AddColumn<decimal>(
                        name: "InventoryUnitFactor",
                        table: "products",
                        type: "numeric(18,6)",
                        precision: 18,
                        scale: 6,
                        nullable: false,
                        defaultValue: 1m);

                    // Existing products get 0 here.
                    migrationBuilder.AddColumn<int>(
                        name: "QuantityDecimals",
                        table: "products",
                        type: "integer",
                        nullable: false,
                        defaultValue: 0);

                    // The default 0 lies inside the range the check constraint below allows, so
                    // existing rows pass that check when it is added.
                    migrationBuilder.AddColumn<int>(
                        name: "SoldBy",
                        table: "products",
                        type: "integer",
                        nullable: false,
                        defaultValue: 0);

                    // Values longer than 8 characters are rejected; rows already in the table get
                    // "EA".
                    migrationBuilder.AddColumn<string>(
                        name: "UnitCode",
                        table: "products",
                        type: "character varying(8)",
                        maxLength: 8,
                        nullable: false,
                        defaultValue: "EA");

                    // Existing order lines get the same "EA" default as products.
                    migrationBuilder.AddColumn<string>(
                        name: "UnitCode",
                        table: "order_lines",
                        type: "character varying(8)",
                        maxLength: 8,
                        nullable: false,
                        defaultValue: "EA");

                    migrationBuilder.AddColumn<string>(
                        name: "UnitCode",
                        table: "kds_order_lines",
                        type: "character varying(8)",
                        maxLength: 8,
                        nullable: false,
                        defaultValue: "EA");

                    // Runs after SoldBy exists and is filled with 0; from then on any insert or
                    // update with another value fails.
                    migrationBuilder.AddCheckConstraint(
                        name: "CK_products_SoldBy",
                        table: "products",
                        sql: "\"SoldBy\" IN (0, 1, 2)");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The constraint refers to SoldBy, so it is dropped before that column.
        migrationBuilder.DropCheckConstraint(
                        name: "CK_products_SoldBy",
                        table: "products");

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

                    // Dropping these columns discards their stored values; running Up again
                    // restores only the defaults.
                    migrationBuilder.DropColumn(
                        name: "UnitCode",
                        table: "kds_order_lines");
    }
}
