/*
 * Reverses the timed-products schema change by removing the ticket_timers table and the
 * order_lines link to it, the timed settings columns on products, and the timer columns on
 * order_lines.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    public partial class AddTimedProducts : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first, since ticket_timers cannot be dropped while order_lines
            // still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_order_lines_ticket_timers_TimerId",
                table: "order_lines");

            migrationBuilder.DropTable(
                name: "ticket_timers");

            // This index covers TimerId, so it is removed before that column is dropped below.
            migrationBuilder.DropIndex(
                name: "IX_order_lines_TimerId",
                table: "order_lines");

            migrationBuilder.DropColumn(
                name: "TimedBlockMinutes",
                table: "products");

            migrationBuilder.DropColumn(
                name: "TimedGraceMinutes",
                table: "products");

            migrationBuilder.DropColumn(
                name: "TimedMinimumMinutes",
                table: "products");

            migrationBuilder.DropColumn(
                name: "TimedMinutes",
                table: "order_lines");

            migrationBuilder.DropColumn(
                name: "TimerId",
                table: "order_lines");
        }
    }
}
