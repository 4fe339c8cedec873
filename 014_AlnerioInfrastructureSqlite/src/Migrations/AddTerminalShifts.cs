/*
 * EF Core migration for SQLite that lets a branch track one open shift per cash drawer. It adds
 * drawer and scope columns to tickets, terminals, shifts and branches, and replaces the
 * branch-level unique index with a filtered one keyed by drawer. Up drops the old index first,
 * then adds the columns, then builds the new index. Down removes the new index and the six added
 * columns.
 */
using System;
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261015163314_AddTerminalShifts")]
    public partial class AddTerminalShifts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old index is dropped before the new rule takes effect so it cannot block several
            // open shifts in one branch. IF EXISTS lets this step run on a database that lacks the
            // index.
            migrationBuilder.Sql("DROP INDEX IF EXISTS \"UX_shifts_one_open_per_branch\";");

            migrationBuilder.AddColumn<Guid>(
                name: "VoidShiftId",
                table: "tickets",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "DrawerTerminalId",
                table: "terminals",
                type: "TEXT",
                nullable: true);

            // SQLite has no boolean type, so the flag is stored as INTEGER, and existing terminals
            // start as false.
            migrationBuilder.AddColumn<bool>(
                name: "HasDrawer",
                table: "terminals",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // The column is non-nullable with a default so that existing shift rows receive a
            // value before the unique index below includes it.
            migrationBuilder.AddColumn<Guid>(
                name: "DrawerTerminalKey",
                table: "shifts",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // Existing shifts and branches start with the "Branch" scope. SQLite does not enforce
            // the maxLength on TEXT.
            migrationBuilder.AddColumn<string>(
                name: "Scope",
                table: "shifts",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "Branch");

            migrationBuilder.AddColumn<string>(
                name: "ShiftScope",
                table: "branches",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "Branch");

            // Exactly one open Shift per drawer.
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
            // The index covers DrawerTerminalKey, so it is removed before that column is dropped.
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

            migrationBuilder.DropColumn(
                name: "ShiftScope",
                table: "branches");
        }
    }
}
