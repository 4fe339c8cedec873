/*
 * Reverts the department schema in the tenant database: Down drops three department tables, then a
 * tickets index and the department columns on user_profiles and tickets.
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
    [Migration("20261001233748_AddDepartments")]
    public partial class AddDepartments : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "department_entity_screens");

            migrationBuilder.DropTable(
                name: "user_departments");

            // departments is dropped after the two tables that pair departments with users and
            // with entity screens.
            migrationBuilder.DropTable(
                name: "departments");

            // This index is removed while DepartmentId still exists on tickets, before that column
            // is dropped last.
            migrationBuilder.DropIndex(
                name: "IX_tickets_TenantId_DepartmentId_State",
                table: "tickets");

            migrationBuilder.DropColumn(
                name: "LastDepartmentId",
                table: "user_profiles");

            migrationBuilder.DropColumn(
                name: "DepartmentId",
                table: "tickets");
        }
    }
}
