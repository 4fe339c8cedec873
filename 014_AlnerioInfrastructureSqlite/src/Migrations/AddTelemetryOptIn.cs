/*
 * Adds a non-null boolean TelemetryOptIn column to tenant_settings and removes it again on
 * rollback, as an Entity Framework Core migration for SqliteDbContext.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20260707134725_AddTelemetryOptIn")]
    public partial class AddTelemetryOptIn : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite stores the bool as INTEGER, and the false default fills existing rows so they
            // satisfy NOT NULL.
            migrationBuilder.AddColumn<bool>(
                name: "TelemetryOptIn",
                table: "tenant_settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback discards every stored opt-in value.
            migrationBuilder.DropColumn(
                name: "TelemetryOptIn",
                table: "tenant_settings");
        }
    }
}
