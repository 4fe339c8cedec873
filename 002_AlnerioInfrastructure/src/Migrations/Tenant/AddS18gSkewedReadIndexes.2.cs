/*
 * Adds three composite indexes to tenant tables, each keyed first on TenantId, and Down removes
 * the same three by name so the migration reverses cleanly.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    public partial class AddS18gSkewedReadIndexes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Column order matters: entries sort by TenantId, then BusinessDate, then Id, so one
            // tenant's rows can be range-scanned by date.
            migrationBuilder.CreateIndex(
                name: "IX_OrchestrationScheduleFires_TenantId_BusinessDate_Id",
                table: "OrchestrationScheduleFires",
                columns: new[] { "TenantId", "BusinessDate", "Id" });

            migrationBuilder.CreateIndex(
                name: "IX_MailMessages_TenantId_CreatedAt_Id",
                table: "MailMessages",
                columns: new[] { "TenantId", "CreatedAt", "Id" });

            // Status precedes CreatedAt, so the CreatedAt ordering only helps queries that also
            // fix Status.
            migrationBuilder.CreateIndex(
                name: "IX_Inspections_TenantId_Status_CreatedAt_TrainId",
                table: "Inspections",
                columns: new[] { "TenantId", "Status", "CreatedAt", "TrainId" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each name must match its counterpart in Up exactly, or the drop fails.
            migrationBuilder.DropIndex(
                name: "IX_OrchestrationScheduleFires_TenantId_BusinessDate_Id",
                table: "OrchestrationScheduleFires");

            migrationBuilder.DropIndex(
                name: "IX_MailMessages_TenantId_CreatedAt_Id",
                table: "MailMessages");

            migrationBuilder.DropIndex(
                name: "IX_Inspections_TenantId_Status_CreatedAt_TrainId",
                table: "Inspections");
        }
    }
}
