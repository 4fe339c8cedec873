/*
 * Reverses the schema change that introduced a stores table and a StoreId column on eleven stock
 * and document tables. Down runs its steps in a fixed order. It first removes every foreign key
 * that points at stores, then the stores table itself, then each index that depends on StoreId,
 * and then the columns. It ends by rebuilding the branch-level indexes keyed on TenantId, BranchId
 * and InventoryItemId, so lookups and uniqueness again work per branch rather than per store.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    public partial class AddStores : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These foreign keys reference stores, so they must go first; dropping the referenced
            // table while they still exist would fail.
            migrationBuilder.DropForeignKey(
                name: "FK_batch_stock_stores_StoreId",
                table: "batch_stock");

            migrationBuilder.DropForeignKey(
                name: "FK_branch_stock_stores_StoreId",
                table: "branch_stock");

            migrationBuilder.DropForeignKey(
                name: "FK_customer_returns_stores_StoreId",
                table: "customer_returns");

            migrationBuilder.DropForeignKey(
                name: "FK_destruction_log_stores_StoreId",
                table: "destruction_log");

            migrationBuilder.DropForeignKey(
                name: "FK_purchase_invoices_stores_StoreId",
                table: "purchase_invoices");

            migrationBuilder.DropForeignKey(
                name: "FK_purchase_orders_stores_StoreId",
                table: "purchase_orders");

            migrationBuilder.DropForeignKey(
                name: "FK_rma_requests_stores_StoreId",
                table: "rma_requests");

            migrationBuilder.DropForeignKey(
                name: "FK_serial_numbers_stores_StoreId",
                table: "serial_numbers");

            migrationBuilder.DropForeignKey(
                name: "FK_stock_counts_stores_StoreId",
                table: "stock_counts");

            migrationBuilder.DropForeignKey(
                name: "FK_stock_movements_stores_StoreId",
                table: "stock_movements");

            migrationBuilder.DropForeignKey(
                name: "FK_supplier_returns_stores_StoreId",
                table: "supplier_returns");

            // Safe to drop only once all eleven StoreId foreign keys above are gone; every row in
            // stores is discarded.
            migrationBuilder.DropTable(
                name: "stores");

            // Indexes that include StoreId are dropped before the StoreId columns they cover.
            migrationBuilder.DropIndex(
                name: "IX_supplier_returns_StoreId",
                table: "supplier_returns");

            migrationBuilder.DropIndex(
                name: "IX_stock_movements_store_item",
                table: "stock_movements");

            migrationBuilder.DropIndex(
                name: "IX_stock_movements_StoreId",
                table: "stock_movements");

            migrationBuilder.DropIndex(
                name: "IX_stock_counts_StoreId",
                table: "stock_counts");

            // The serial-number FIFO index is dropped here and rebuilt at the end without StoreId,
            // using the same name.
            migrationBuilder.DropIndex(
                name: "IX_serial_numbers_available_fifo",
                table: "serial_numbers");

            migrationBuilder.DropIndex(
                name: "IX_serial_numbers_store",
                table: "serial_numbers");

            migrationBuilder.DropIndex(
                name: "IX_serial_numbers_StoreId",
                table: "serial_numbers");

            migrationBuilder.DropIndex(
                name: "IX_rma_requests_StoreId",
                table: "rma_requests");

            migrationBuilder.DropIndex(
                name: "IX_purchase_orders_StoreId",
                table: "purchase_orders");

            migrationBuilder.DropIndex(
                name: "IX_purchase_invoices_StoreId",
                table: "purchase_invoices");

            migrationBuilder.DropIndex(
                name: "IX_destruction_log_StoreId",
                table: "destruction_log");

            migrationBuilder.DropIndex(
                name: "IX_customer_returns_StoreId",
                table: "customer_returns");

            migrationBuilder.DropIndex(
                name: "IX_branch_stock_StoreId",
                table: "branch_stock");

            // This branch-level index is dropped and then recreated as unique further down, so its
            // final definition comes from the CreateIndex below.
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
                name: "IX_batch_stock_StoreId",
                table: "batch_stock");

            migrationBuilder.DropIndex(
                name: "IX_batch_stock_unique_batch",
                table: "batch_stock");

            // Dropping these columns loses each row's store assignment, and running Up again
            // cannot restore it.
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

            // OriginBatchNumber is removed only from batch_stock, and its values are lost along
            // with StoreId on the next step.
            migrationBuilder.DropColumn(
                name: "OriginBatchNumber",
                table: "batch_stock");

            migrationBuilder.DropColumn(
                name: "StoreId",
                table: "batch_stock");

            // Partial index restricted to rows whose Status is 'Available', ordered by CreatedAt
            // within tenant, item and branch, so the oldest available serials in a branch are
            // found first.
            migrationBuilder.CreateIndex(
                name: "IX_serial_numbers_available_fifo",
                table: "serial_numbers",
                columns: new[] { "TenantId", "InventoryItemId", "BranchId", "CreatedAt" },
                filter: "\"Status\" = 'Available'");

            // Creating this unique index fails if two rows now share TenantId, BranchId and
            // InventoryItemId. For example, one item stocked in two stores of the same branch
            // leaves two branch_stock rows that collide once StoreId is gone.
            migrationBuilder.CreateIndex(
                name: "IX_branch_stock_TenantId_BranchId_InventoryItemId",
                table: "branch_stock",
                columns: new[] { "TenantId", "BranchId", "InventoryItemId" },
                unique: true);

            // Covers only batches with RemainingQuantity greater than 0, ordered by ExpiryDate for
            // earliest-expiry-first picking within a branch and item.
            migrationBuilder.CreateIndex(
                name: "IX_batch_stock_fefo",
                table: "batch_stock",
                columns: new[] { "TenantId", "BranchId", "InventoryItemId", "ExpiryDate" },
                filter: "\"RemainingQuantity\" > 0");

            // Same key prefix and filter as the expiry index, but ordered by CreatedAt for
            // oldest-first picking.
            migrationBuilder.CreateIndex(
                name: "IX_batch_stock_fifo",
                table: "batch_stock",
                columns: new[] { "TenantId", "BranchId", "InventoryItemId", "CreatedAt" },
                filter: "\"RemainingQuantity\" > 0");

            // Enforces one row per batch number per tenant, branch and item. As with branch_stock,
            // creation fails if the same batch was held under two stores in one branch.
            migrationBuilder.CreateIndex(
                name: "IX_batch_stock_unique_batch",
                table: "batch_stock",
                columns: new[] { "TenantId", "BranchId", "InventoryItemId", "BatchNumber" },
                unique: true);
        }
    }
}
