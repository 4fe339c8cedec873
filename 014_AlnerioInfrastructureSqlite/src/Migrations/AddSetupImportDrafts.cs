/*
 * Undoes the import-drafts schema change: Down drops the three import draft tables, then removes
 * row_version from products.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class AddSetupImportDrafts : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "import_draft_commits");

            migrationBuilder.DropTable(
                name: "import_draft_rows");

            migrationBuilder.DropTable(
                name: "import_drafts");

            // Dropping the column discards the stored row_version value of every product row.
            migrationBuilder.DropColumn(
                name: "row_version",
                table: "products");
        }
    }
}
