/*
 * Adds a nullable BootstrapKey text column of at most 50 characters to the ticket_types,
 * rule_definitions and entity_types tables, then makes each key unique within a tenant. Up creates
 * the columns before the indexes that cover them, and Down reverses this by dropping the indexes
 * before the columns.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations;

/// <inheritdoc />
[DbContext(typeof(SqliteDbContext))]
[Migration("20261017143046_AddWorkflowBundleKeys")]
public partial class AddWorkflowBundleKeys : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rows take NULL and need no default value.
        migrationBuilder.AddColumn<string>(
            name: "BootstrapKey",
            table: "ticket_types",
            type: "TEXT",
            maxLength: 50,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "BootstrapKey",
            table: "rule_definitions",
            type: "TEXT",
            maxLength: 50,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "BootstrapKey",
            table: "entity_types",
            type: "TEXT",
            maxLength: 50,
            nullable: true);

        // Unique over (TenantId, BootstrapKey), but the filter leaves NULL keys out: a tenant may
        // hold many rows without a key, two rows of tenant 1 both keyed "x" are rejected, and
        // tenant 2 may still use "x".
        migrationBuilder.CreateIndex(
            name: "ix_ticket_types_tenant_bootstrap_key",
            table: "ticket_types",
            columns: ["TenantId", "BootstrapKey"],
            unique: true,
            filter: "\"BootstrapKey\" IS NOT NULL");

        // The same per-tenant rule applies to rule definitions.
        migrationBuilder.CreateIndex(
            name: "ix_rule_definitions_tenant_bootstrap_key",
            table: "rule_definitions",
            columns: ["TenantId", "BootstrapKey"],
            unique: true,
            filter: "\"BootstrapKey\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "ix_entity_types_tenant_bootstrap_key",
            table: "entity_types",
            columns: ["TenantId", "BootstrapKey"],
            unique: true,
            filter: "\"BootstrapKey\" IS NOT NULL");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The indexes go first because each one covers a BootstrapKey column that is dropped
        // below.
        migrationBuilder.DropIndex(
            name: "ix_ticket_types_tenant_bootstrap_key",
            table: "ticket_types");

        migrationBuilder.DropIndex(
            name: "ix_rule_definitions_tenant_bootstrap_key",
            table: "rule_definitions");

        migrationBuilder.DropIndex(
            name: "ix_entity_types_tenant_bootstrap_key",
            table: "entity_types");

        // Dropping the columns discards any keys stored in them.
        migrationBuilder.DropColumn(
            name: "BootstrapKey",
            table: "ticket_types");

        migrationBuilder.DropColumn(
            name: "BootstrapKey",
            table: "rule_definitions");

        migrationBuilder.DropColumn(
            name: "BootstrapKey",
            table: "entity_types");
    }
}
