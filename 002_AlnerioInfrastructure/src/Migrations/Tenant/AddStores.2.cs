/*
 * Moves the tenant inventory schema from branch-level to store-level keys in PostgreSQL. Up drops
 * five indexes that it rebuilds later, adds a non-null StoreId to eleven tables and creates the
 * stores table. It then seeds one store per branch that reuses the branch's Id, points existing
 * rows at that store, and finally builds the new indexes and restrict foreign keys. The order
 * matters: the columns must exist before the backfill, and the foreign keys come last so the
 * backfilled rows are checked only once they have their store.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    public partial class AddStores : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // These five indexes are recreated further down under the same names, four of them
            // with StoreId in their key columns. Dropping them first frees the names for
            // CreateIndex and keeps them from being rebuilt mid-migration.
            migrationBuilder.DropIndex(
                name: "IX_serial_numbers_available_fifo",
                table: "serial_numbers");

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

            // StoreId is added as non-null with a default so the ALTER succeeds on tables that
            // already hold rows. Every existing row receives the EmptyGuid value, which the UPDATE
            // loop after the seeding replaces with BranchId. The same pattern repeats for each
            // table below.
            migrationBuilder.AddColumn<Guid>(
                name: "StoreId",
                table: "supplier_returns",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid(EmptyGuid));

            migrationBuilder.AddColumn<Guid>(
                name: "StoreId",
                table: "stock_movements",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid(EmptyGuid));

            migrationBuilder.AddColumn<Guid>(
                name: "StoreId",
                table: "stock_counts",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid(EmptyGuid));

            migrationBuilder.AddColumn<Guid>(
                name: "StoreId",
                table: "serial_numbers",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid(EmptyGuid));

            migrationBuilder.AddColumn<Guid>(
                name: "StoreId",
                table: "rma_requests",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid(EmptyGuid));

            migrationBuilder.AddColumn<Guid>(
                name: "StoreId",
                table: "purchase_orders",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid(EmptyGuid));

            migrationBuilder.AddColumn<Guid>(
                name: "StoreId",
                table: "purchase_invoices",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid(EmptyGuid));

            migrationBuilder.AddColumn<Guid>(
                name: "StoreId",
                table: "destruction_log",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid(EmptyGuid));

            migrationBuilder.AddColumn<Guid>(
                name: "StoreId",
                table: "customer_returns",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid(EmptyGuid));

            migrationBuilder.AddColumn<Guid>(
                name: "StoreId",
                table: "branch_stock",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid(EmptyGuid));

            // The column is nullable with no default, so existing batch rows get null here and
            // nothing later in Up fills it.
            migrationBuilder.AddColumn<string>(
                name: "OriginBatchNumber",
                table: "batch_stock",
                type: "character varying(100)",
                maxLength: 100,
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "StoreId",
                table: "batch_stock",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid(EmptyGuid));

            // Id has no database default, so every insert must supply it. The seeding SQL below
            // does so with branch Ids.
            migrationBuilder.CreateTable(
                name: "stores",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    IsSellingStore = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ModifiedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stores", x => x.Id);
                    // Restrict means a branch cannot be deleted while any store still references
                    // it.
                    table.ForeignKey(
                        name: "FK_stores_branches_BranchId",
                        column: x => x.BranchId,
                        principalTable: "branches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "IX_stores_BranchId",
                table: "stores",
                column: "BranchId");

            // This is a partial unique index: only rows with IsSellingStore true are indexed, so
            // each tenant and branch can have at most one selling store and any number of
            // non-selling ones. For example, a branch with selling store A and non-selling store B
            // is valid, but marking B as selling while A still is fails on this index.
            migrationBuilder.CreateIndex(
                name: "IX_stores_one_selling_store",
                table: "stores",
                columns: new[] { "TenantId", "BranchId" },
                unique: true,
                filter: "\"IsSellingStore\"");

            // Store names must be unique within one branch of a tenant, though two branches may
            // reuse the same name.
            migrationBuilder.CreateIndex(
                name: "IX_stores_TenantId_BranchId_Name",
                table: "stores",
                columns: new[] { "TenantId", "BranchId", "Name" },
                unique: true);

            // Inserts one store per branch whose Id and BranchId both equal the branch's Id. It
            // has a fixed name, is marked as the selling store, copies IsActive from the branch
            // and is created by 'system'. Reusing the branch Id is what lets the following UPDATE
            // set StoreId = BranchId and still reference a real store. Because each branch gets
            // exactly one selling store, the filtered unique index above holds. NOT EXISTS skips
            // branches whose Id is already a store Id, so running the statement again adds no
            // duplicate keys.
            migrationBuilder.Sql(@"INSERT INTO stores (""Id"", ""TenantId"", ""BranchId"", ""Name"", ""IsSellingStore"", ""IsActive"", ""CreatedAt"", ""CreatedBy"")
SELECT b.""Id"", b.""TenantId"", b.""Id"", 'المخزن الرئيسي', TRUE, b.""IsActive"", now(), 'system'
FROM branches b
WHERE NOT EXISTS (SELECT 1 FROM stores s WHERE s.""Id"" = b.""Id"");", suppressTransaction: false);

            // For each table in StoreTables, rows still holding the default StoreId are pointed at
            // their branch's seeded store. For example, a stock_movements row with BranchId X ends
            // with StoreId X, which is the stores row created for branch X. Every listed table
            // needs a BranchId column. Rows whose StoreId already differs from the default are
            // left alone. This must run after the INSERT and before the foreign keys below, which
            // check each StoreId against stores.
            foreach (string str in StoreTables)
                migrationBuilder.Sql($"UPDATE {str} SET \"StoreId\" = \"BranchId\" WHERE \"StoreId\" = '{EmptyGuid}';", suppressTransaction: false);

            migrationBuilder.CreateIndex(
                name: "IX_supplier_returns_StoreId",
                table: "supplier_returns",
                column: "StoreId");

            // Supports per-store, per-item movement history ordered by creation time within a
            // tenant.
            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_store_item",
                table: "stock_movements",
                columns: new[] { "TenantId", "StoreId", "InventoryItemId", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_StoreId",
                table: "stock_movements",
                column: "StoreId");

            migrationBuilder.CreateIndex(
                name: "IX_stock_counts_StoreId",
                table: "stock_counts",
                column: "StoreId");

            // Indexes only serials whose Status is 'Available', ordered by CreatedAt within
            // tenant, item and store. This lets the oldest available serial in a given store be
            // found first.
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
                name: "IX_serial_numbers_StoreId",
                table: "serial_numbers",
                column: "StoreId");

            migrationBuilder.CreateIndex(
                name: "IX_rma_requests_StoreId",
                table: "rma_requests",
                column: "StoreId");

            migrationBuilder.CreateIndex(
                name: "IX_purchase_orders_StoreId",
                table: "purchase_orders",
                column: "StoreId");

            migrationBuilder.CreateIndex(
                name: "IX_purchase_invoices_StoreId",
                table: "purchase_invoices",
                column: "StoreId");

            migrationBuilder.CreateIndex(
                name: "IX_destruction_log_StoreId",
                table: "destruction_log",
                column: "StoreId");

            migrationBuilder.CreateIndex(
                name: "IX_customer_returns_StoreId",
                table: "customer_returns",
                column: "StoreId");

            migrationBuilder.CreateIndex(
                name: "IX_branch_stock_StoreId",
                table: "branch_stock",
                column: "StoreId");

            // This index is recreated on its original columns and is not unique.
            migrationBuilder.CreateIndex(
                name: "IX_branch_stock_TenantId_BranchId_InventoryItemId",
                table: "branch_stock",
                columns: new[] { "TenantId", "BranchId", "InventoryItemId" });

            migrationBuilder.CreateIndex(
                name: "IX_branch_stock_TenantId_StoreId_BranchId",
                table: "branch_stock",
                columns: new[] { "TenantId", "StoreId", "BranchId" });

            // Allows one branch_stock row per item per store within a tenant. Since migrated rows
            // now have StoreId equal to BranchId, two existing rows that share tenant, branch and
            // item also share tenant, store and item, and building this index would then fail.
            migrationBuilder.CreateIndex(
                name: "IX_branch_stock_TenantId_StoreId_InventoryItemId",
                table: "branch_stock",
                columns: new[] { "TenantId", "StoreId", "InventoryItemId" },
                unique: true);

            // Orders batches by ExpiryDate within tenant, store and item. The filter keeps only
            // batches with RemainingQuantity above zero, so empty batches never appear in
            // earliest-expiry lookups.
            migrationBuilder.CreateIndex(
                name: "IX_batch_stock_fefo",
                table: "batch_stock",
                columns: new[] { "TenantId", "StoreId", "InventoryItemId", "ExpiryDate" },
                filter: "\"RemainingQuantity\" > 0");

            // This index is the same as the one above but ordered by CreatedAt, for oldest-first
            // picking among batches that still have stock.
            migrationBuilder.CreateIndex(
                name: "IX_batch_stock_fifo",
                table: "batch_stock",
                columns: new[] { "TenantId", "StoreId", "InventoryItemId", "CreatedAt" },
                filter: "\"RemainingQuantity\" > 0");

            migrationBuilder.CreateIndex(
                name: "IX_batch_stock_StoreId",
                table: "batch_stock",
                column: "StoreId");

            // A batch number is unique per tenant, store and item, so the same batch number may
            // exist for one item in two different stores.
            migrationBuilder.CreateIndex(
                name: "IX_batch_stock_unique_batch",
                table: "batch_stock",
                columns: new[] { "TenantId", "StoreId", "InventoryItemId", "BatchNumber" },
                unique: true);

            // Each of these eleven foreign keys uses Restrict, so a store cannot be deleted while
            // any stock, movement, count, serial, order, invoice, return, RMA or destruction row
            // references it. They are added only after the seeding and the backfill.
            migrationBuilder.AddForeignKey(
                name: "FK_batch_stock_stores_StoreId",
                table: "batch_stock",
                column: "StoreId",
                principalTable: "stores",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_branch_stock_stores_StoreId",
                table: "branch_stock",
                column: "StoreId",
                principalTable: "stores",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_customer_returns_stores_StoreId",
                table: "customer_returns",
                column: "StoreId",
                principalTable: "stores",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_destruction_log_stores_StoreId",
                table: "destruction_log",
                column: "StoreId",
                principalTable: "stores",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_purchase_invoices_stores_StoreId",
                table: "purchase_invoices",
                column: "StoreId",
                principalTable: "stores",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_purchase_orders_stores_StoreId",
                table: "purchase_orders",
                column: "StoreId",
                principalTable: "stores",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_rma_requests_stores_StoreId",
                table: "rma_requests",
                column: "StoreId",
                principalTable: "stores",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_serial_numbers_stores_StoreId",
                table: "serial_numbers",
                column: "StoreId",
                principalTable: "stores",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_stock_counts_stores_StoreId",
                table: "stock_counts",
                column: "StoreId",
                principalTable: "stores",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_stock_movements_stores_StoreId",
                table: "stock_movements",
                column: "StoreId",
                principalTable: "stores",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // supplier_returns receives the last of the store foreign keys. After this step, all
            // eleven tables that gained StoreId are bound to stores.
            migrationBuilder.AddForeignKey(
                name: "FK_supplier_returns_stores_StoreId",
                table: "supplier_returns",
                column: "StoreId",
                principalTable: "stores",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
