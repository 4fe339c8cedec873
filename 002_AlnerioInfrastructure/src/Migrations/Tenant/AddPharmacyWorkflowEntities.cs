/*
 * Rolls back this tenant database migration by dropping the batch_recalls and destruction_log
 * tables.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    public partial class AddPharmacyWorkflowEntities : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Entity Framework runs Down when the migration is reverted, and each table's stored
            // rows are lost.
            migrationBuilder.DropTable(
                name: "batch_recalls");

            migrationBuilder.DropTable(
                name: "destruction_log");
        }
    }
}
