/*
 * Adds two indexes to the tenant database schema through an Entity Framework Core migration, and
 * Down removes both by the names Up gave them.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    [DbContext(typeof(TenantDbContext))]
    [Migration("20261019063523_AddBoardAndPrintJobDocumentIndexes")]
    public partial class AddBoardAndPrintJobDocumentIndexes : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Column order matters: queries filtering on TenantId and State can use this index and
            // read matching rows already ordered by CreatedAt.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_State_CreatedAt",
                table: "tickets",
                columns: new[] { "TenantId", "State", "CreatedAt" });

            // The filter makes this a PostgreSQL partial index that leaves out rows with a null
            // DocumentId; the double quotes keep the mixed-case column name intact.
            migrationBuilder.CreateIndex(
                name: "IX_print_jobs_DocumentId",
                table: "print_jobs",
                column: "DocumentId",
                filter: "\"DocumentId\" IS NOT NULL");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These names must match the ones in Up exactly.
            migrationBuilder.DropIndex(
                name: "IX_tickets_TenantId_State_CreatedAt",
                table: "tickets");

            migrationBuilder.DropIndex(
                name: "IX_print_jobs_DocumentId",
                table: "print_jobs");
        }
    }
}
