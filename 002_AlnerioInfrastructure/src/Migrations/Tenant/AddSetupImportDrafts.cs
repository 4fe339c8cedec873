/*
 * Reverts a tenant schema migration by dropping three import draft tables and removing the xmin
 * column from products.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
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

            // This drop comes last, after the commits and rows tables are gone.
            migrationBuilder.DropTable(
                name: "import_drafts");

            // This step touches a table outside the import draft set.
            migrationBuilder.DropColumn(
                name: "xmin",
                table: "products");
        }
    }
}
