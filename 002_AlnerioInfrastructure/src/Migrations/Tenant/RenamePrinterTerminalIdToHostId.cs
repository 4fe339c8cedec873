/*
 * Tenant-database EF Core migration that renames the printers table's TerminalId column to HostId,
 * and back again on rollback.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    [DbContext(typeof(TenantDbContext))]
    [Migration("20260504020631_RenamePrinterTerminalIdToHostId")]
    public partial class RenamePrinterTerminalIdToHostId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A rename keeps each row's stored value, unlike dropping and re-adding the column.
            migrationBuilder.RenameColumn(
                name: "TerminalId",
                table: "printers",
                newName: "HostId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Mirrors Up exactly, so reverting restores the TerminalId name.
            migrationBuilder.RenameColumn(
                name: "HostId",
                table: "printers",
                newName: "TerminalId");
        }
    }
}
