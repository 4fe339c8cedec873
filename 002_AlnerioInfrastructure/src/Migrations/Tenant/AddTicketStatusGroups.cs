/*
 * Undoes a tenant schema migration in the order written. Down drops four tables, then the indexes
 * that include GroupKey, then the GroupKey and IsActive columns, and finally restores unique
 * indexes keyed without GroupKey.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    public partial class AddTicketStatusGroups : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ticket_state_group_ticket_types");

            migrationBuilder.DropTable(
                name: "ticket_status_history");

            migrationBuilder.DropTable(
                name: "ticket_status_values");

            migrationBuilder.DropTable(
                name: "ticket_state_groups");

            // The indexes are dropped before the GroupKey columns they are named for, because a
            // column generally cannot be removed while an index still covers it.
            migrationBuilder.DropIndex(
                name: "IX_ticket_state_transitions_TenantId_GroupKey_FromState_ToState",
                table: "ticket_state_transitions");

            migrationBuilder.DropIndex(
                name: "IX_ticket_state_definitions_TenantId_GroupKey_Name",
                table: "ticket_state_definitions");

            migrationBuilder.DropIndex(
                name: "IX_kds_tickets_TicketId_StationId",
                table: "kds_tickets");

            migrationBuilder.DropColumn(
                name: "GroupKey",
                table: "ticket_state_transitions");

            migrationBuilder.DropColumn(
                name: "GroupKey",
                table: "ticket_state_definitions");

            migrationBuilder.DropColumn(
                name: "IsActive",
                table: "ticket_state_definitions");

            // This index is unique on TenantId, FromState and ToState only. If one tenant has Open
            // to Closed in two groups, those rows now collide, so creating it fails and the
            // rollback stops.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_state_transitions_TenantId_FromState_ToState",
                table: "ticket_state_transitions",
                columns: new[] { "TenantId", "FromState", "ToState" },
                unique: true);

            // This likewise fails if one tenant has two definitions with the same Name that
            // differed only by GroupKey.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_state_definitions_TenantId_Name",
                table: "ticket_state_definitions",
                columns: new[] { "TenantId", "Name" },
                unique: true);

            // The index is restored as unique on the same TicketId and StationId pair it was
            // dropped with above.
            migrationBuilder.CreateIndex(
                name: "IX_kds_tickets_TicketId_StationId",
                table: "kds_tickets",
                columns: new[] { "TicketId", "StationId" },
                unique: true);
        }
    }
}
