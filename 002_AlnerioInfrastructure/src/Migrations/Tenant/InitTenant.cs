/*
 * Reverses the initial tenant schema. Down first removes three foreign keys among the inventory
 * tables, then drops each tenant table through EF Core's MigrationBuilder, which turns each call
 * into PostgreSQL DDL run in call order. The order of calls matters, because PostgreSQL refuses to
 * drop a table that a remaining table still references through a foreign key.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    public partial class InitTenant : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The three inventory foreign keys go first so that inventory_items, stock_movements
            // and batch_stock can later be dropped in any order among themselves. Without this,
            // dropping inventory_items while batch_stock and stock_movements still point at it
            // would fail.
            migrationBuilder.DropForeignKey(
                name: "FK_batch_stock_inventory_items_InventoryItemId",
                table: "batch_stock");

            migrationBuilder.DropForeignKey(
                name: "FK_stock_movements_inventory_items_InventoryItemId",
                table: "stock_movements");

            // batch_stock references stock_movements through ReceivedMovementId. Removing this
            // link lets stock_movements be dropped before batch_stock below.
            migrationBuilder.DropForeignKey(
                name: "FK_batch_stock_stock_movements_ReceivedMovementId",
                table: "batch_stock");

            // Tables from here on are dropped one at a time. Moving a table ahead of another table
            // that still holds a foreign key to it makes that DropTable fail and aborts the
            // rollback.
            migrationBuilder.DropTable(
                name: "_tenant_metadata");

            migrationBuilder.DropTable(
                name: "audit_log");

            migrationBuilder.DropTable(
                name: "branch_stock");

            migrationBuilder.DropTable(
                name: "calculation_types");

            migrationBuilder.DropTable(
                name: "cash_movements");

            migrationBuilder.DropTable(
                name: "categories");

            migrationBuilder.DropTable(
                name: "entity_instances");

            migrationBuilder.DropTable(
                name: "entity_screen_items");

            migrationBuilder.DropTable(
                name: "entity_types");

            migrationBuilder.DropTable(
                name: "feature_flags");

            migrationBuilder.DropTable(
                name: "order_line_modifiers");

            migrationBuilder.DropTable(
                name: "payments");

            migrationBuilder.DropTable(
                name: "print_jobs");

            migrationBuilder.DropTable(
                name: "product_modifier_groups");

            migrationBuilder.DropTable(
                name: "product_modifiers");

            migrationBuilder.DropTable(
                name: "product_recipes");

            migrationBuilder.DropTable(
                name: "rule_actions");

            migrationBuilder.DropTable(
                name: "rule_execution_log");

            migrationBuilder.DropTable(
                name: "serial_numbers");

            migrationBuilder.DropTable(
                name: "ticket_calculations");

            migrationBuilder.DropTable(
                name: "ticket_entity_links");

            migrationBuilder.DropTable(
                name: "ticket_state_definitions");

            migrationBuilder.DropTable(
                name: "ticket_state_transitions");

            migrationBuilder.DropTable(
                name: "ticket_tags");

            migrationBuilder.DropTable(
                name: "user_profiles");

            // shifts, entity_screens and the tables after them come after the entries above. A new
            // table that references one of these must be dropped above the table it references.
            migrationBuilder.DropTable(
                name: "shifts");

            migrationBuilder.DropTable(
                name: "entity_screens");

            migrationBuilder.DropTable(
                name: "order_lines");

            migrationBuilder.DropTable(
                name: "print_templates");

            migrationBuilder.DropTable(
                name: "printers");

            migrationBuilder.DropTable(
                name: "products");

            migrationBuilder.DropTable(
                name: "rule_definitions");

            migrationBuilder.DropTable(
                name: "branches");

            migrationBuilder.DropTable(
                name: "tickets");

            // inventory_items can go before stock_movements and batch_stock only because both of
            // their foreign keys to it were removed at the start of Down.
            migrationBuilder.DropTable(
                name: "inventory_items");

            migrationBuilder.DropTable(
                name: "stock_movements");

            migrationBuilder.DropTable(
                name: "batch_stock");

            // units_of_measurement is dropped last, after every other table listed here, so no
            // table dropped in this method can still reference it.
            migrationBuilder.DropTable(
                name: "units_of_measurement");
        }
    }
}
