using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <summary>
    /// DB-level guarantee of at most one Open shift per branch. A partial
    /// unique index over (TenantId, BranchId) where Status = 'Open'.
    ///
    /// An application-level check has a TOCTOU window between SELECT and
    /// INSERT when several clients open shifts concurrently; a filtered
    /// unique index is impossible to bypass.
    ///
    /// Including TenantId in the constraint keeps uniqueness scoped per
    /// tenant.
    /// </summary>
    [DbContext(typeof(TenantDbContext))]
    [Migration("20260830150121_ShiftOneOpenPerBranchUniqueIndex")]
    public partial class ShiftOneOpenPerBranchUniqueIndex : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows whose Status is anything but 'Open' fall outside the filter, so a branch may
            // keep any number of closed shifts. The Status value is quoted because PostgreSQL
            // folds unquoted names to lower case. Creation fails if existing rows already hold two
            // Open shifts for one branch.
            migrationBuilder.CreateIndex(
                name: "UX_shifts_one_open_per_branch",
                table: "shifts",
                columns: new[] { "TenantId", "BranchId" },
                unique: true,
                filter: "\"Status\" = 'Open'");
        }

        /// <summary>
        /// Dropping the index removes the one-open-shift guarantee at the database level.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "UX_shifts_one_open_per_branch",
                table: "shifts");
        }
    }
}
