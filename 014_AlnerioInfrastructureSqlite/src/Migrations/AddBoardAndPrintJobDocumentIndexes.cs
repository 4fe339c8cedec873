/*
 * Adds two indexes when the migration is applied and drops the same two when it is rolled back, so
 * Down returns the schema to what Up started from.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261019063534_AddBoardAndPrintJobDocumentIndexes")]
    public partial class AddBoardAndPrintJobDocumentIndexes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Column order matters: this composite index serves lookups filtering on TenantId,
            // then State, and can order or range over CreatedAt within those.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_State_CreatedAt",
                table: "tickets",
                columns: new[] { "TenantId", "State", "CreatedAt" });

            // Partial index: rows with a null DocumentId are left out, so only print jobs linked
            // to a document are indexed.
            migrationBuilder.CreateIndex(
                name: "IX_print_jobs_DocumentId",
                table: "print_jobs",
                column: "DocumentId",
                filter: "\"DocumentId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Indexes are dropped by name, so these names must match those Up created.
            migrationBuilder.DropIndex(
                name: "IX_tickets_TenantId_State_CreatedAt",
                table: "tickets");

            migrationBuilder.DropIndex(
                name: "IX_print_jobs_DocumentId",
                table: "print_jobs");
        }
    }
}
