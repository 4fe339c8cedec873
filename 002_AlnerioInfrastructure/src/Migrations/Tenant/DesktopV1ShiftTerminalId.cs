/*
 * Replaces the string TerminalId column on shifts with a required uuid column, and adds a required
 * uuid TerminalId to cash_movements, indexed together with TenantId. Down undoes these steps in
 * reverse order.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    [DbContext(typeof(TenantDbContext))]
    [Migration("20260421084421_DesktopV1ShiftTerminalId")]
    public partial class DesktopV1ShiftTerminalId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping and re-adding the column replaces it rather than converting it, so existing
            // terminal values on shifts are not carried over.
            migrationBuilder.DropColumn(
                name: "TerminalId",
                table: "shifts");

            // The column is non-nullable, so existing rows receive the given default value.
            migrationBuilder.AddColumn<Guid>(
                name: "TerminalId",
                table: "shifts",
                type: "uuid",
                nullable: false,
                defaultValue: Guid.Empty);

            migrationBuilder.AddColumn<Guid>(
                name: "TerminalId",
                table: "cash_movements",
                type: "uuid",
                nullable: false,
                defaultValue: Guid.Empty);

            // With TenantId first, the index serves lookups filtered by tenant, or by tenant and
            // terminal.
            migrationBuilder.CreateIndex(
                name: "IX_cash_movements_TenantId_TerminalId",
                table: "cash_movements",
                columns: new[] { "TenantId", "TerminalId" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index depends on TerminalId, so it is dropped before that column.
            migrationBuilder.DropIndex(
                name: "IX_cash_movements_TenantId_TerminalId",
                table: "cash_movements");

            migrationBuilder.DropColumn(
                name: "TerminalId",
                table: "cash_movements");

            migrationBuilder.DropColumn(
                name: "TerminalId",
                table: "shifts");

            // This restores the old column type and length, but not the values it held before Up
            // ran.
            migrationBuilder.AddColumn<string>(
                name: "TerminalId",
                table: "shifts",
                type: "character varying(100)",
                maxLength: 100,
                nullable: false,
                defaultValue: "");
        }
    }
}
