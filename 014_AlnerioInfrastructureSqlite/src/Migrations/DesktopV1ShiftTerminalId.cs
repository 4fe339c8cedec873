/*
 * Adds a nullable TerminalId column to cash_movements, stored as SQLite TEXT, plus a composite
 * index on TenantId and TerminalId; Down undoes both in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Sqlite.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <summary>
    /// Ergänzt <c>cash_movements.TerminalId</c> + Index (als eigene Migration).
    /// </summary>
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20260421084504_DesktopV1ShiftTerminalId")]
    public partial class DesktopV1ShiftTerminalId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows simply hold NULL and no default value is needed.
            migrationBuilder.AddColumn<Guid>(
                name: "TerminalId",
                table: "cash_movements",
                type: "TEXT",
                nullable: true);

            // TenantId comes first, so queries by tenant alone or by tenant and terminal can use
            // this index.
            migrationBuilder.CreateIndex(
                name: "IX_cash_movements_TenantId_TerminalId",
                table: "cash_movements",
                columns: new[] { "TenantId", "TerminalId" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index references TerminalId, so it is dropped before the column.
            migrationBuilder.DropIndex(
                name: "IX_cash_movements_TenantId_TerminalId",
                table: "cash_movements");

            migrationBuilder.DropColumn(
                name: "TerminalId",
                table: "cash_movements");
        }
    }
}
