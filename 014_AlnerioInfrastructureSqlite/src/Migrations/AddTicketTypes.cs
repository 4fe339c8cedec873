/*
 * Reverts the ticket-type schema change: Down drops the ticket_types table, then the tickets index
 * on TenantId and TicketTypeId, then the TicketTypeId column and the five details_* columns from
 * tickets.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations;

/// <inheritdoc />
public partial class AddTicketTypes : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "ticket_types");

        // The index covers TicketTypeId, so it is removed before that column is dropped.
        migrationBuilder.DropIndex(
            name: "IX_tickets_TenantId_TicketTypeId",
            table: "tickets");

        migrationBuilder.DropColumn(
            name: "TicketTypeId",
            table: "tickets");

        // The remaining details_* columns are dropped individually.
        migrationBuilder.DropColumn(
            name: "details_delivery_address",
            table: "tickets");

        migrationBuilder.DropColumn(
            name: "details_requires_address",
            table: "tickets");

        migrationBuilder.DropColumn(
            name: "details_requires_customer",
            table: "tickets");

        migrationBuilder.DropColumn(
            name: "details_requires_scheduled_at",
            table: "tickets");

        migrationBuilder.DropColumn(
            name: "details_scheduled_at",
            table: "tickets");
    }
}
