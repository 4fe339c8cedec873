/*
 * Rolls back this migration by dropping four kds tables in Down.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    public partial class AddKdsSchema : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Line and routing tables are dropped before tickets and stations; where a foreign key
            // references a table, dropping that table first would fail.
            migrationBuilder.DropTable(
                name: "kds_order_lines");

            migrationBuilder.DropTable(
                name: "kds_station_routing");

            migrationBuilder.DropTable(
                name: "kds_tickets");

            migrationBuilder.DropTable(
                name: "kds_stations");
        }
    }
}
