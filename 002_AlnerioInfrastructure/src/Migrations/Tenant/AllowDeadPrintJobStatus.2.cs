/*
 * Replaces the PrintJobs Status check constraint so that 'Dead' becomes an allowed value, while
 * Down puts back the earlier seven-value list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <summary>
    /// Widens the <c>PrintJobs</c> status check constraint to accept
    /// <see cref="Alnerio.Domain.PrintJobStatus.Dead"/>.
    /// </summary>
    public partial class AllowDeadPrintJobStatus : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped before being re-added under the same name, since adding a
            // second CK_PrintJobs_Status while the old one exists would collide.
            migrationBuilder.DropCheckConstraint(
                name: "CK_PrintJobs_Status",
                table: "PrintJobs");

            migrationBuilder.AddCheckConstraint(
                name: "CK_PrintJobs_Status",
                table: "PrintJobs",
                sql: "\"Status\" IN ('Queued', 'Rendering', 'Queued_to_print', 'Printing', 'Printed', 'Aborted', 'Failed', 'Dead')");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropCheckConstraint(
                name: "CK_PrintJobs_Status",
                table: "PrintJobs");

            // Rows already holding 'Dead' need changing before rolling back, because this narrower
            // list excludes them and a database that checks existing rows on add would reject the
            // constraint.
            migrationBuilder.AddCheckConstraint(
                name: "CK_PrintJobs_Status",
                table: "PrintJobs",
                sql: "\"Status\" IN ('Queued', 'Rendering', 'Queued_to_print', 'Printing', 'Printed', 'Aborted', 'Failed')");
        }
    }
}
