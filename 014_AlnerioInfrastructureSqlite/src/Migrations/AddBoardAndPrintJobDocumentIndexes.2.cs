/*
 * Adds two SQLite indexes with raw SQL, a composite one on BoardItems (DocumentKey, then BoardKey)
 * and one on PrintJobs.DocumentId, and Down drops them in reverse order.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class AddBoardAndPrintJobDocumentIndexes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IF NOT EXISTS keeps Up from failing when an index of that name already exists.
            migrationBuilder.Sql(
                "CREATE INDEX IF NOT EXISTS IX_BoardItems_DocumentKey_BoardKey ON BoardItems (DocumentKey, BoardKey);");
            migrationBuilder.Sql(
                "CREATE INDEX IF NOT EXISTS IX_PrintJobs_DocumentId ON PrintJobs (DocumentId);");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // IF EXISTS lets rollback succeed even if an index is already gone.
            migrationBuilder.Sql("DROP INDEX IF EXISTS IX_PrintJobs_DocumentId;");
            migrationBuilder.Sql("DROP INDEX IF EXISTS IX_BoardItems_DocumentKey_BoardKey;");
        }
    }
}
