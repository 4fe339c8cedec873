/*
 * Adds an optional text key of up to 50 characters to the ticket_types, rule_definitions and
 * entity_types tables, and makes each non-null key unique within its tenant; Down reverses both
 * steps.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    [DbContext(typeof(TenantDbContext))]
    [Migration("20261017143038_AddWorkflowBundleKeys")]
    public partial class AddWorkflowBundleKeys : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so rows that already exist get NULL and the migration needs
            // no backfill.
            migrationBuilder.AddColumn<string>(
                name: "BootstrapKey",
                table: "ticket_types",
                type: "character varying(50)",
                maxLength: 50,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "BootstrapKey",
                table: "rule_definitions",
                type: "character varying(50)",
                maxLength: 50,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "BootstrapKey",
                table: "entity_types",
                type: "character varying(50)",
                maxLength: 50,
                nullable: true);

            // The filter makes this a partial unique index, so only non-null keys are checked. For
            // example, a tenant may hold many ticket types with no key, but not two with the same
            // key, while another tenant may reuse that key. The column quoting is PostgreSQL
            // syntax.
            migrationBuilder.CreateIndex(
                name: "ix_ticket_types_tenant_bootstrap_key",
                table: "ticket_types",
                columns: new[] { "TenantId", "BootstrapKey" },
                unique: true,
                filter: "\"BootstrapKey\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_rule_definitions_tenant_bootstrap_key",
                table: "rule_definitions",
                columns: new[] { "TenantId", "BootstrapKey" },
                unique: true,
                filter: "\"BootstrapKey\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_entity_types_tenant_bootstrap_key",
                table: "entity_types",
                columns: new[] { "TenantId", "BootstrapKey" },
                unique: true,
                filter: "\"BootstrapKey\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The indexes are dropped first because they reference the BootstrapKey columns
            // removed below.
            migrationBuilder.DropIndex(name: "ix_ticket_types_tenant_bootstrap_key", table: "ticket_types");
            migrationBuilder.DropIndex(name: "ix_rule_definitions_tenant_bootstrap_key", table: "rule_definitions");
            migrationBuilder.DropIndex(name: "ix_entity_types_tenant_bootstrap_key", table: "entity_types");

            // Dropping the columns discards any keys stored in them, so a later Up starts every
            // row at NULL again.
            migrationBuilder.DropColumn(name: "BootstrapKey", table: "ticket_types");
            migrationBuilder.DropColumn(name: "BootstrapKey", table: "rule_definitions");
            migrationBuilder.DropColumn(name: "BootstrapKey", table: "entity_types");
        }
    }
}
