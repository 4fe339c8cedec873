/*
 * Adds a nullable ShiftId column to payments, copies each payment's shift from its ticket, then
 * indexes the non-null values; Down drops the index before the column it covers.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Sqlite.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261004090851_AddPaymentShiftId")]
    public partial class AddPaymentShiftId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so existing rows can be added before the backfill; payments whose ticket
            // has a null shift, or whose TicketId matches no ticket, stay null because the
            // subquery yields NULL.
            migrationBuilder.AddColumn<Guid>(
                name: "ShiftId",
                table: "payments",
                type: "TEXT",
                nullable: true);

            // Backfill: stamp existing payments with their parent ticket's shift.
            migrationBuilder.Sql("UPDATE \"payments\"\r\nSET \"ShiftId\" = (SELECT t.\"ShiftId\" FROM \"tickets\" AS t WHERE t.\"Id\" = \"payments\".\"TicketId\")\r\nWHERE \"ShiftId\" IS NULL;", suppressTransaction: false);

            // Filtered to non-null values, so rows left null by the backfill add no index entries.
            migrationBuilder.CreateIndex(
                name: "IX_payments_ShiftId",
                table: "payments",
                column: "ShiftId",
                unique: false,
                filter: "\"ShiftId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_payments_ShiftId",
                table: "payments");

            // Runs after the index drop, since the index depends on this column.
            migrationBuilder.DropColumn(
                name: "ShiftId",
                table: "payments");
        }
    }
}
