/*
 * Reverts the timed-products schema change by removing the ticket_timers table, the order_lines
 * TimerId index and the timed columns added to products and order_lines.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Sqlite.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    public partial class AddTimedProducts : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ticket_timers");

            // Drop this index before the TimerId column it covers is removed further down, because
            // a column cannot be dropped while an index still references it.
            migrationBuilder.DropIndex(
                name: "IX_order_lines_TimerId",
                table: "order_lines");

            // Dropping these three product columns discards any timed settings stored in them when
            // rolling back.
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

            // TimerId goes last, once nothing indexes it.
            migrationBuilder.DropColumn(
                name: "TimerId",
                table: "order_lines");
        }
    }
}
