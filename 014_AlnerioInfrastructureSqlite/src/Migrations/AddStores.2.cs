/*
 * Adds a store dimension to the SQLite schema so that stock and documents are kept per store
 * rather than per branch. First it drops the indexes that will be rebuilt, then adds a non-null
 * StoreId column (default EmptyGuid) to each affected table and creates the stores table. Next it
 * seeds one selling store per branch, giving it the branch's own Id, and copies BranchId into
 * StoreId wherever StoreId still holds EmptyGuid. Last, it rebuilds the indexes keyed on StoreId.
 * That order matters: the unique StoreId indexes can only be built after the backfill.
 */
using System;

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Alnerio.Infrastructure.Sqlite.Migrations;

/// <inheritdoc />
public partial class AddStores : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // These indexes are dropped here and recreated near the end of Up with StoreId among their
        // columns.
        migrationBuilder.DropIndex(
            name: "IX_serial_numbers_available_fifo",
            table: "serial_numbers");

        // This index is recreated later as a plain, non-unique index. Per-item uniqueness is then
        // enforced by the TenantId, StoreId, InventoryItemId index instead.
        migrationBuilder.DropIndex(
            name: "IX_branch_stock_TenantId_BranchId_InventoryItemId",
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

        // The column is non-null, so existing rows need a value. EmptyGuid fills them, and it also
        // serves as the marker the backfill loop looks for when it rewrites StoreId.
        migrationBuilder.AddColumn<Guid>(
            name: "StoreId",
            table: "supplier_returns",
            type: "TEXT",
            nullable: false,
            defaultValue: new Guid(EmptyGuid));

        migrationBuilder.AddColumn<Guid>(
            name: "StoreId",
            table: "stock_movements",
            type: "TEXT",
            nullable: false,
            defaultValue: new Guid(EmptyGuid));

        migrationBuilder.AddColumn<Guid>(
            name: "StoreId",
            table: "stock_counts",
            type: "TEXT",
            nullable: false,
            defaultValue: new Guid(EmptyGuid));

        migrationBuilder.AddColumn<Guid>(
            name: "StoreId",
            table: "serial_numbers",
            type: "TEXT",
            nullable: false,
            defaultValue: new Guid(EmptyGuid));

        migrationBuilder.AddColumn<Guid>(
            name: "StoreId",
            table: "rma_requests",
            type: "TEXT",
            nullable: false,
            defaultValue: new Guid(EmptyGuid));

        migrationBuilder.AddColumn<Guid>(
            name: "StoreId",
            table: "purchase_orders",
            type: "TEXT",
            nullable: false,
            defaultValue: new Guid(EmptyGuid));

        migrationBuilder.AddColumn<Guid>(
            name: "StoreId",
            table: "purchase_invoices",
            type: "TEXT",
            nullable: false,
            defaultValue: new Guid(EmptyGuid));

        migrationBuilder.AddColumn<Guid>(
            name: "StoreId",
            table: "destruction_log",
            type: "TEXT",
            nullable: false,
            defaultValue: new Guid(EmptyGuid));

        migrationBuilder.AddColumn<Guid>(
            name: "StoreId",
            table: "customer_returns",
            type: "TEXT",
            nullable: false,
            defaultValue: new Guid(EmptyGuid));

        migrationBuilder.AddColumn<Guid>(
            name: "StoreId",
            table: "branch_stock",
            type: "TEXT",
            nullable: false,
            defaultValue: new Guid(EmptyGuid));

        // This column is nullable and has no backfill, so existing batches keep null.
        migrationBuilder.AddColumn<string>(
            name: "OriginBatchNumber",
            table: "batch_stock",
            type: "TEXT",
            maxLength: 100,
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "StoreId",
            table: "batch_stock",
            type: "TEXT",
            nullable: false,
            defaultValue: new Guid(EmptyGuid));

        // Id, BranchId and TenantId are stored as TEXT. The boolean flags are INTEGER, so the
        // filter below compares IsSellingStore with 1.
        migrationBuilder.CreateTable(
            name: "stores",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                TenantId = table.Column<Guid>(type: "TEXT", nullable: false),
                BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                IsSellingStore = table.Column<bool>(type: "INTEGER", nullable: false),
                IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                LastModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                LastModifiedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
            },
            constraints: table =>
            {
                // The seed insert gives each store its branch's Id. That stays unique because
                // branch Ids are themselves a key of the branches table.
                table.PrimaryKey("PK_stores", x => x.Id);
                // Restrict means a branch cannot be deleted while any store still references it.
                table.ForeignKey(
                    name: "FK_stores_branches_BranchId",
                    column: x => x.BranchId,
                    principalTable: "branches",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // This index supports lookups of stores by branch and checks on the foreign key.
        migrationBuilder.CreateIndex(
            name: "IX_stores_BranchId",
            table: "stores",
            column: "BranchId");

        // Because of the filter, each tenant and branch may have at most one selling store, but
        // any number of non-selling stores.
        migrationBuilder.CreateIndex(
            name: "IX_stores_one_selling_store",
            table: "stores",
            columns: new[] { "TenantId", "BranchId" },
            unique: true,
            filter: "\"IsSellingStore\" = 1");

        // Store names must be unique within a tenant and branch. The seeded store uses one fixed
        // name per branch, so this holds after seeding.
        migrationBuilder.CreateIndex(
            name: "IX_stores_TenantId_BranchId_Name",
            table: "stores",
            columns: new[] { "TenantId", "BranchId", "Name" },
            unique: true);

        // ترحيل جسور: مخزن واحد لكل فرع قائم (دفتر مستقل) + ربط كل ما يعلّق على الفرع.
        migrationBuilder.Sql(@"INSERT INTO stores (Id, TenantId, BranchId, Name, IsSellingStore, IsActive, CreatedAt, CreatedBy)
SELECT b.Id, b.TenantId, b.Id, 'المخزن الرئيسي', 1, b.IsActive, strftime('%Y-%m-%d %H:%M:%f', 'now'), 'system'
FROM branches b
WHERE NOT EXISTS (SELECT 1 FROM stores s WHERE s.Id = b.Id);");

        // Each table listed in StoreTables must have a BranchId column, since the UPDATE reads it.
        foreach (var table in StoreTables)
        {
            // Only rows still at the EmptyGuid default are rewritten, so values already set are
            // kept. For example, a row with BranchId X gets StoreId X, which is the Id of the
            // store seeded for branch X.
            migrationBuilder.Sql($"UPDATE {table} SET StoreId = BranchId WHERE StoreId = '{EmptyGuid}';");
        }

        // This index serves per-store movement history for an item, ordered by CreatedAt.
        migrationBuilder.CreateIndex(
            name: "IX_stock_movements_store_item",
            table: "stock_movements",
            columns: new[] { "TenantId", "StoreId", "InventoryItemId", "CreatedAt" });

        // The filter keeps only serials whose Status is 'Available' in the index. Adding StoreId
        // lets first-in-first-out picking be limited to one store.
        migrationBuilder.CreateIndex(
            name: "IX_serial_numbers_available_fifo",
            table: "serial_numbers",
            columns: new[] { "TenantId", "InventoryItemId", "StoreId", "CreatedAt" },
            filter: "\"Status\" = 'Available'");

        migrationBuilder.CreateIndex(
            name: "IX_serial_numbers_store",
            table: "serial_numbers",
            columns: new[] { "TenantId", "StoreId" });

        migrationBuilder.CreateIndex(
            name: "IX_branch_stock_TenantId_BranchId_InventoryItemId",
            table: "branch_stock",
            columns: new[] { "TenantId", "BranchId", "InventoryItemId" });

        // This index supports queries that filter branch stock by store and branch together.
        migrationBuilder.CreateIndex(
            name: "IX_branch_stock_TenantId_StoreId_BranchId",
            table: "branch_stock",
            columns: new[] { "TenantId", "StoreId", "BranchId" });

        // It must come after the backfill. Before it, every row shared the EmptyGuid StoreId, so
        // the same item held in two branches would clash. After it, each tenant, store and item
        // has at most one row.
        migrationBuilder.CreateIndex(
            name: "IX_branch_stock_TenantId_StoreId_InventoryItemId",
            table: "branch_stock",
            columns: new[] { "TenantId", "StoreId", "InventoryItemId" },
            unique: true);

        // This index orders positive-remaining batches by ExpiryDate within a store and item, for
        // first-expiry-first-out picking.
        migrationBuilder.CreateIndex(
            name: "IX_batch_stock_fefo",
            table: "batch_stock",
            columns: new[] { "TenantId", "StoreId", "InventoryItemId", "ExpiryDate" },
            filter: "\"RemainingQuantity\" > 0");

        // This is the same filtered set as the index above, but ordered by CreatedAt for
        // first-in-first-out picking.
        migrationBuilder.CreateIndex(
            name: "IX_batch_stock_fifo",
            table: "batch_stock",
            columns: new[] { "TenantId", "StoreId", "InventoryItemId", "CreatedAt" },
            filter: "\"RemainingQuantity\" > 0");

        // Batch numbers are now unique per store and item, so the same BatchNumber may exist in
        // two different stores.
        migrationBuilder.CreateIndex(
            name: "IX_batch_stock_unique_batch",
            table: "batch_stock",
            columns: new[] { "TenantId", "StoreId", "InventoryItemId", "BatchNumber" },
            unique: true);
    }
}
