/*
 * Adds a nullable text column SetupOutcomeJson to tenant_settings; Entity Framework Core runs Up
 * when applying this migration and Down when reverting it.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations;

public partial class AddSetupOutcome : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rows need no default value.
        migrationBuilder.AddColumn<string>(
            name: "SetupOutcomeJson",
            table: "tenant_settings",
            type: "TEXT",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards any stored values in this column.
        migrationBuilder.DropColumn(
            name: "SetupOutcomeJson",
            table: "tenant_settings");
    }
}
