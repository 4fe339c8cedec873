/*
 * Schema migration for SQLite that swaps the plain CustomerId index on the tickets table for a
 * partial one that skips null rows. It also adds a partial index on BranchId and CreatedAt that
 * covers only tickets in the four listed states. Down undoes both changes.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class AddS18gSkewedReadIndexes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old index is dropped first because the new one reuses the same name, and SQLite
            // rejects a duplicate index name.
            migrationBuilder.DropIndex(
                name: "IX_tickets_CustomerId",
                table: "tickets");

            migrationBuilder.CreateIndex(
                name: "IX_tickets_CustomerId",
                table: "tickets",
                column: "CustomerId",
                filter: "\"CustomerId\" IS NOT NULL");

            // Rows whose State is outside the four listed values get no entry, so the index stays
            // small. SQLite can only use a partial index when the query's WHERE clause implies its
            // filter.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_Live",
                table: "tickets",
                columns: new[] { "BranchId", "CreatedAt" },
                filter: "\"State\" IN ('New', 'Open', 'Locked', 'Paid')");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_tickets_CustomerId",
                table: "tickets");

            migrationBuilder.DropIndex(
                name: "IX_tickets_Live",
                table: "tickets");

            // Once both partial indexes are gone, the unfiltered CustomerId index is restored
            // under its original name.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_CustomerId",
                table: "tickets",
                column: "CustomerId");
        }
    }
}
