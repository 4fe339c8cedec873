/*
 * Undoes the department schema change when this migration is rolled back, using EF Core's
 * migration builder to remove three tables, one index on tickets and two columns that hold
 * department ids.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.Json;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class AddDepartments : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder) {
            migrationBuilder.DropTable(
                name: "department_entity_screens");

            migrationBuilder.DropTable(
                name: "user_departments");

            migrationBuilder.DropTable(
                name: "departments");

            // The index goes before the tickets DepartmentId column that its name refers to, so it
            // never outlives that column.
            migrationBuilder.DropIndex(
                name: "IX_tickets_TenantId_DepartmentId_State",
                table: "tickets");

            // Both columns are dropped last, once the tables and the index above are already gone.
            migrationBuilder.DropColumn(
                name: "LastDepartmentId",
                table: "user_profiles");
        
            migrationBuilder.DropColumn(
                name: "DepartmentId",
                table: "tickets");
        }
    }
}
