/*
 * Widens the set of values allowed in the ReferenceType column of stock_movements by replacing its
 * check constraint. Up swaps in a nine-value list, and Down restores the original six-value list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <summary>
    /// Adds the new stock-movement reference types PurchaseOrder,
    /// CustomerReturn and StockCount to the allowed reference types.
    /// </summary>
    [DbContext(typeof(TenantDbContext))]
    [Migration("20261003095546_ExtendStockMovementReferenceTypes")]
    public partial class ExtendStockMovementReferenceTypes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped first because the replacement reuses the same name, so
            // adding it while the old one still exists would clash.
            migrationBuilder.DropCheckConstraint(
                name: "CK_stock_movements_ReferenceType",
                table: "stock_movements");

            // NULL still passes. For example, 'StockCount' is accepted, while 'Sale' would be
            // rejected on insert or update.
            migrationBuilder.AddCheckConstraint(
                name: "CK_stock_movements_ReferenceType",
                table: "stock_movements",
                sql: "\"ReferenceType\" IN ('Ticket', 'Receipt', 'Adjustment', 'Transfer', 'Waste', 'Reconciliation', 'PurchaseOrder', 'CustomerReturn', 'StockCount') OR \"ReferenceType\" IS NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropCheckConstraint(
                name: "CK_stock_movements_ReferenceType",
                table: "stock_movements");

            // Adding this narrower check validates existing rows, so any row still holding
            // PurchaseOrder, CustomerReturn or StockCount would make the rollback fail.
            migrationBuilder.AddCheckConstraint(
                name: "CK_stock_movements_ReferenceType",
                table: "stock_movements",
                sql: "\"ReferenceType\" IN ('Ticket', 'Receipt', 'Adjustment', 'Transfer', 'Waste', 'Reconciliation') OR \"ReferenceType\" IS NULL");
        }
    }
}
