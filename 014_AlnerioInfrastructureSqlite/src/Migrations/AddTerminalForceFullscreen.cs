/*
 * Adds a required boolean ForceFullscreen column to the terminals table when the migration is
 * applied, and drops it again when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Sqlite.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class AddTerminalForceFullscreen : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills rows that already exist, so the NOT NULL column stays valid;
            // SQLite stores the flag as an INTEGER (0 or 1).
            migrationBuilder.AddColumn<bool>(
                name: "ForceFullscreen",
                table: "terminals",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored ForceFullscreen value.
            migrationBuilder.DropColumn(
                name: "ForceFullscreen",
                table: "terminals");
        }
    }
}
