/*
 * Adds three SQLite indexes through raw SQL in Up and removes them in Down. Up uses IF NOT EXISTS
 * and Down uses IF EXISTS, so each statement does nothing when the index is already in the target
 * state, rather than failing the migration.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Sqlite.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261102045416_AddS18gSkewedReadIndexes")]
    /// <inheritdoc />
    public partial class AddS18gSkewedReadIndexes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // company_id leads, so a query on one company can read its rows already ordered by
            // priority descending, then by newest created_at within equal priority.
            migrationBuilder.Sql(
                "CREATE INDEX IF NOT EXISTS \"IX_Messages_PendingTransmissionByPriority\" " +
                "ON \"Messages\" (company_id, priority DESC, created_at DESC);");
            // Serves lookups that match both company_id and external_message_id by equality.
            migrationBuilder.Sql(
                "CREATE INDEX IF NOT EXISTS \"IX_Messages_PendingRemoteByExternalId\" " +
                "ON \"Messages\" (company_id, external_message_id);");
            // Lets one company's tickets be read newest first without a separate sort step.
            migrationBuilder.Sql(
                "CREATE INDEX IF NOT EXISTS \"IX_Tickets_CompanyId_CreatedAt\" " +
                "ON \"Tickets\" (company_id, created_at DESC);");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The drops run in reverse order of creation, but the indexes are independent, so the
            // order does not change the result.
            migrationBuilder.Sql("DROP INDEX IF EXISTS \"IX_Tickets_CompanyId_CreatedAt\";");
            migrationBuilder.Sql("DROP INDEX IF EXISTS \"IX_Messages_PendingRemoteByExternalId\";");
            migrationBuilder.Sql("DROP INDEX IF EXISTS \"IX_Messages_PendingTransmissionByPriority\";");
        }
    }
}
