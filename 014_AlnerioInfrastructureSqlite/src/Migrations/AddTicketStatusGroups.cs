/*
 * Reverts the ticket status grouping schema on SQLite by dropping four tables, then the
 * group-aware indexes and columns, and finally restoring the older tenant-scoped unique indexes.
 */
namespace Alnerio.Infrastructure.Sqlite.Migrations;

using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

/// <inheritdoc />
public partial class AddTicketStatusGroups : Migration
{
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

        // The indexes that include GroupKey are dropped before the GroupKey columns, because
        // SQLite refuses to drop a column that an index still references.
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

        // Uniqueness goes back to tenant scope. If one tenant has Open to Closed transitions in
        // two groups, those rows become duplicates once GroupKey is gone, and this index creation
        // fails.
        migrationBuilder.CreateIndex(
            name: "IX_ticket_state_transitions_TenantId_FromState_ToState",
            table: "ticket_state_transitions",
            columns: new[] { "TenantId", "FromState", "ToState" },
            unique: true);

        // The same applies to state names: one name used in two groups of a tenant collides here.
        migrationBuilder.CreateIndex(
            name: "IX_ticket_state_definitions_TenantId_Name",
            table: "ticket_state_definitions",
            columns: new[] { "TenantId", "Name" },
            unique: true);

        // The kds_tickets index is recreated under its old name as a unique index on TicketId and
        // StationId.
        migrationBuilder.CreateIndex(
            name: "IX_kds_tickets_TicketId_StationId",
            table: "kds_tickets",
            columns: new[] { "TicketId", "StationId" },
            unique: true);
    }
}
