/*
 * Adds two indexes to the tenant database and removes them on rollback. Up builds a composite
 * index on tickets and a partial index on print_jobs, and Down drops both by the same names, so
 * the names in both methods must stay in step.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    [DbContext(typeof(TenantDbContext))]
    [Migration("20261005062557_AddWeakHardwareIndexes")]
    public partial class AddWeakHardwareIndexes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Column order matters: BranchId leads, so queries filtering by branch alone can also
            // use this index.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_BranchId_VoidedAt",
                table: "tickets",
                columns: new[] { "BranchId", "VoidedAt" });

            // Partial index holding only Queued or Sent rows, keyed by CreatedAt; the filter is
            // raw SQL, with Status quoted to keep its case in PostgreSQL.
            migrationBuilder.CreateIndex(
                name: "IX_print_jobs_Pending",
                table: "print_jobs",
                column: "CreatedAt",
                filter: "\"Status\" IN ('Queued', 'Sent')");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_tickets_BranchId_VoidedAt",
                table: "tickets");

            // Dropped by name, so this must match the name given in Up.
            migrationBuilder.DropIndex(
                name: "IX_print_jobs_Pending",
                table: "print_jobs");
        }
    }
}
