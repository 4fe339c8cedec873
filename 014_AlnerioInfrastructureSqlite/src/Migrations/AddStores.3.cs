/*
 * Reverts the AddStores migration and returns the schema to branch-only stock tracking. It drops
 * the stores table, removes the indexes that involve stores, and drops the StoreId columns plus
 * batch_stock's OriginBatchNumber. It then rebuilds the earlier indexes, keyed on TenantId and
 * BranchId. The index drops have to come before the column drops, and the index rebuilds have to
 * come after them.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    public partial class AddStores : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "stores");

            // Each of these indexes is dropped first because several involve StoreId, and the
            // column drops below would be blocked or fail while an index still references them.
            migrationBuilder.DropIndex(
                name: "IX_stock_movements_store_item",
                table: "stock_movements");

            migrationBuilder.DropIndex(
                name: "IX_serial_numbers_available_fifo",
                table: "serial_numbers");

            migrationBuilder.DropIndex(
                name: "IX_serial_numbers_store",
                table: "serial_numbers");

            migrationBuilder.DropIndex(
                name: "IX_branch_stock_TenantId_BranchId_InventoryItemId",
                table: "branch_stock");

            migrationBuilder.DropIndex(
                name: "IX_branch_stock_TenantId_StoreId_BranchId",
                table: "branch_stock");

            migrationBuilder.DropIndex(
                name: "IX_branch_stock_TenantId_StoreId_InventoryItemId",
                table: "branch_stock");

            migrationBuilder.DropIndex(
                name: "IX_batch_stock_fefo",
                table: "batch_stock");

            migrationBuilder.DropIndex(
                name: "IX_batch_stock_fifo",
                table: "batch_stock");

            migrationBuilder.DropIndex(
                name: "IX_batch_stock_unique_batch",
                table: "batch_stock");

            // StoreId is removed from the ten tables one by one. All store assignments in those
            // rows are lost, and a later Up cannot recover them.
            migrationBuilder.DropColumn(
                name: "StoreId",
                table: "supplier_returns");

            migrationBuilder.DropColumn(
                name: "StoreId",
                table: "stock_movements");

            migrationBuilder.DropColumn(
                name: "StoreId",
                table: "stock_counts");

            migrationBuilder.DropColumn(
                name: "StoreId",
                table: "serial_numbers");

            migrationBuilder.DropColumn(
                name: "StoreId",
                table: "rma_requests");

            migrationBuilder.DropColumn(
                name: "StoreId",
                table: "purchase_orders");

            migrationBuilder.DropColumn(
                name: "StoreId",
                table: "purchase_invoices");

            migrationBuilder.DropColumn(
                name: "StoreId",
                table: "destruction_log");

            migrationBuilder.DropColumn(
                name: "StoreId",
                table: "customer_returns");

            migrationBuilder.DropColumn(
                name: "StoreId",
                table: "branch_stock");

            // OriginBatchNumber is dropped along with StoreId, so batch_stock keeps only the
            // columns used by the indexes rebuilt below.
            migrationBuilder.DropColumn(
                name: "OriginBatchNumber",
                table: "batch_stock");

            migrationBuilder.DropColumn(
                name: "StoreId",
                table: "batch_stock");

            // This is a partial index that holds only rows whose Status is 'Available'. Ordering
            // by CreatedAt within tenant, item and branch lets the oldest available serial be
            // found first.
            migrationBuilder.CreateIndex(
                name: "IX_serial_numbers_available_fifo",
                table: "serial_numbers",
                columns: new[] { "TenantId", "InventoryItemId", "BranchId", "CreatedAt" },
                filter: "\"Status\" = 'Available'");

            // Creating this unique index fails if rows that differed only by StoreId now collide.
            // For example, two rows with the same tenant, branch 1 and item 7 but different stores
            // break uniqueness and abort the rollback.
            migrationBuilder.CreateIndex(
                name: "IX_branch_stock_TenantId_BranchId_InventoryItemId",
                table: "branch_stock",
                columns: new[] { "TenantId", "BranchId", "InventoryItemId" },
                unique: true);

            // Only rows with RemainingQuantity above zero are indexed, so empty batches stay out
            // of the expiry-ordered lookup.
            migrationBuilder.CreateIndex(
                name: "IX_batch_stock_fefo",
                table: "batch_stock",
                columns: new[] { "TenantId", "BranchId", "InventoryItemId", "ExpiryDate" },
                filter: "\"RemainingQuantity\" > 0");

            migrationBuilder.CreateIndex(
                name: "IX_batch_stock_fifo",
                table: "batch_stock",
                columns: new[] { "TenantId", "BranchId", "InventoryItemId", "CreatedAt" },
                filter: "\"RemainingQuantity\" > 0");

            // Without StoreId, the batch number must be unique per tenant, branch and item.
            // Batches that shared a number across stores make this step fail.
            migrationBuilder.CreateIndex(
                name: "IX_batch_stock_unique_batch",
                table: "batch_stock",
                columns: new[] { "TenantId", "BranchId", "InventoryItemId", "BatchNumber" },
                unique: true);
        }
    }
}
