/*
 * Widens the allowed print_jobs Status values to include 'Dead' on upgrade and restores the
 * five-value list on rollback, each time replacing the same-named check constraint by dropping and
 * re-adding it.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Persistence;

namespace Alnerio.Infrastructure.Migrations.Tenant;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(TenantDbContext))]
[Migration("20261004160308_AllowDeadPrintJobStatus")]
public partial class AllowDeadPrintJobStatus : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Adds 'Dead' to the print_jobs.Status CHECK constraint.
        migrationBuilder.DropCheckConstraint("CK_print_jobs_Status", "print_jobs");
        // The drop must come first, because the new constraint reuses the name
        // CK_print_jobs_Status.
        migrationBuilder.AddCheckConstraint(
            "CK_print_jobs_Status",
            "print_jobs",
            "\"Status\" IN ('Queued', 'Sent', 'Printing', 'Completed', 'Failed', 'Dead')");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropCheckConstraint("CK_print_jobs_Status", "print_jobs");
        // Where existing rows are checked when a constraint is added, this fails while any row
        // still holds 'Dead'.
        migrationBuilder.AddCheckConstraint(
            "CK_print_jobs_Status",
            "print_jobs",
            "\"Status\" IN ('Queued', 'Sent', 'Printing', 'Completed', 'Failed')");
    }
}
