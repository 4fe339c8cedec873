/*
 * Entity Framework Core migration that renames one column of the printers table: Up changes
 * TerminalId to HostId, and Down changes it back so the migration can be rolled back.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20260504020820_RenamePrinterTerminalIdToHostId")]
    public partial class RenamePrinterTerminalIdToHostId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A rename, rather than dropping and adding a column, keeps each printer row's
            // existing value under the new name.
            migrationBuilder.RenameColumn(
                name: "TerminalId",
                table: "printers",
                newName: "HostId");

        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up with the names swapped; if they drift apart, a rollback would look for a
            // column that does not exist.
            migrationBuilder.RenameColumn(
                name: "HostId",
                table: "printers",
                newName: "TerminalId");

        }
    }
}
