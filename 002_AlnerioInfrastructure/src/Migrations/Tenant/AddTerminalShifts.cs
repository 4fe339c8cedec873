/*
 * Tenant-database schema migration that changes the open-shift uniqueness rule from one open shift
 * per branch to one per drawer. Up adds nullable link columns on tickets and terminals, a drawer
 * flag on terminals, scope text columns on shifts and branches, and a drawer key on shifts. It
 * then builds a partial unique index over that key. Down drops the new index and columns and
 * rebuilds the per-branch index.
 */
namespace Alnerio.Infrastructure.Migrations.Tenant;

using System;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

[DbContext(typeof(TenantDbContext))]
[Migration("20261015163246_AddTerminalShifts")]
/// <inheritdoc />
public partial class AddTerminalShifts : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The old partial-unique index came off here and is rebuilt below, partitioned by drawer.
        migrationBuilder.DropIndex(
            name: "UX_shifts_one_open_per_branch",
            table: "shifts");

        // Nullable, so existing tickets get NULL and need no backfill.
        migrationBuilder.AddColumn<Guid>(
            name: "VoidShiftId",
            table: "tickets",
            type: "uuid",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "DrawerTerminalId",
            table: "terminals",
            type: "uuid",
            nullable: true);

        // The default sets every existing terminal to true.
        migrationBuilder.AddColumn<bool>(
            name: "HasDrawer",
            table: "terminals",
            type: "boolean",
            nullable: false,
            defaultValue: true);

        // Partition key for the open-shift index; defaults to Guid.Empty.
        migrationBuilder.AddColumn<Guid>(
            name: "DrawerTerminalKey",
            table: "shifts",
            type: "uuid",
            nullable: false,
            defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

        // The defaults give every existing shift, and every branch in the next column, the value
        // "Branch"; the varchar(20) type rejects longer values.
        migrationBuilder.AddColumn<string>(
            name: "Scope",
            table: "shifts",
            type: "character varying(20)",
            maxLength: 20,
            nullable: false,
            defaultValue: "Branch");

        migrationBuilder.AddColumn<string>(
            name: "ShiftScope",
            table: "branches",
            type: "character varying(20)",
            maxLength: 20,
            nullable: false,
            defaultValue: "Branch");

        // Only rows whose Status is 'Open' enter the index. Status is quoted because PostgreSQL
        // lowercases unquoted identifiers. Existing shifts all carry the same default
        // DrawerTerminalKey, so they keep the one-open-per-branch limit until their keys differ.
        migrationBuilder.CreateIndex(
            name: "UX_shifts_one_open_per_drawer",
            table: "shifts",
            columns: new[] { "TenantId", "BranchId", "DrawerTerminalKey" },
            unique: true,
            filter: "\"Status\" = 'Open'");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropped first because it covers DrawerTerminalKey, which is removed below.
        migrationBuilder.DropIndex(
            name: "UX_shifts_one_open_per_drawer",
            table: "shifts");

        migrationBuilder.DropColumn(
            name: "VoidShiftId",
            table: "tickets");

        migrationBuilder.DropColumn(
            name: "DrawerTerminalId",
            table: "terminals");

        migrationBuilder.DropColumn(
            name: "HasDrawer",
            table: "terminals");

        migrationBuilder.DropColumn(
            name: "DrawerTerminalKey",
            table: "shifts");

        migrationBuilder.DropColumn(
            name: "Scope",
            table: "shifts");

        // The per-branch index recreated next fails to build if any tenant branch still has more
        // than one open shift at this point.
        migrationBuilder.DropColumn(
            name: "ShiftScope",
            table: "branches");

        // Restore the original branch-partitioned partial-unique index the pre-terminal-shifts code uses.
        migrationBuilder.CreateIndex(
            name: "UX_shifts_one_open_per_branch",
            table: "shifts",
            columns: new[] { "TenantId", "BranchId" },
            unique: true,
            filter: "\"Status\" = 'Open'");
    }
}
