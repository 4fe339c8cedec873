/*
 * Adds an index on the tickets table over TenantId and DisplayNumber when the Entity Framework
 * Core migration is applied, and drops that index when it is rolled back.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261001055641_AddTicketDisplayNumberIndex")]
    public partial class AddTicketDisplayNumberIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No unique flag is set, so duplicates are allowed; TenantId comes first, so
            // tenant-only filters can also use this index.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_DisplayNumber",
                table: "tickets",
                columns: new[] { "TenantId", "DisplayNumber" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback finds the index by name, so this name must match the one in Up exactly.
            migrationBuilder.DropIndex(
                name: "IX_tickets_TenantId_DisplayNumber",
                table: "tickets");
        }
    }
}
