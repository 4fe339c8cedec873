/*
 * Adds per-tenant ticket numerators to the SQLite schema and moves existing data onto them. Up
 * creates the ticket_numerators table and adds numbering columns to tickets, ticket_types and
 * _tenant_metadata. It then checks that _tenant_metadata holds at most one row, seeds a Default
 * numerator from that row, and backfills ticket display numbers and the HasIssued flag. Finally it
 * widens ticket-number uniqueness from (TenantId, TicketNumber) to include the numerator and
 * period. Down first checks that the narrower uniqueness still holds, then removes everything Up
 * added and restores the old index.
 */
using System;
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261001052950_AddTicketNumerators")]
    public partial class AddTicketNumerators : Migration
    {
        /// <summary>
        /// The default numerator's GUID in text form, used as the
        /// seed-column default and the seed row's identity.
        /// </summary>
        private const string DefaultNumeratorIdText = "0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0";

        /// <summary>
        /// Seeded into SystemKey. The unique (TenantId, SystemKey) index allows only one numerator
        /// per tenant with this key, while SQLite treats NULL keys as distinct, so numerators
        /// without a key never collide.
        /// </summary>
        private const string DefaultNumeratorSystemKey = "default";

        /// <summary>
        /// Name given to the seeded row.
        /// </summary>
        private const string DefaultNumeratorName = "Default";

        /// <summary>
        /// Default for the new DisplayNumber column, so every existing ticket holds it right after
        /// the column is added. The later UPDATE matches on this exact value to find the rows it
        /// still has to fill.
        /// </summary>
        private const string SentinelDisplayNumber = "\u001Fpending";

        /// <summary>
        /// Parsed from the same text the seed SQL embeds, so the tickets column default and the
        /// seeded row's Id refer to one numerator.
        /// </summary>
        private static readonly Guid DefaultNumeratorId = Guid.Parse(DefaultNumeratorIdText);

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // In the seed row, Prefix is empty and PadWidth, ResetPolicy and HasIssued are 0;
            // HasIssued is corrected further down.
            migrationBuilder.CreateTable(
                name: "ticket_numerators",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TenantId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    SystemKey = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    Prefix = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    PadWidth = table.Column<int>(type: "INTEGER", nullable: false),
                    ResetPolicy = table.Column<int>(type: "INTEGER", nullable: false),
                    HasIssued = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                },
                constraints: table => table.PrimaryKey("PK_ticket_numerators", x => x.Id));

            // One SystemKey per tenant. This is what keeps the seeded "default" key unique.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_numerators_TenantId_SystemKey",
                table: "ticket_numerators",
                columns: ["TenantId", "SystemKey"],
                unique: true);

            // tickets.TicketNumeratorId: add non-null, defaulted to the seeded Default row's id.
            migrationBuilder.AddColumn<Guid>(
                name: "TicketNumeratorId",
                table: "tickets",
                type: "TEXT",
                nullable: false,
                defaultValue: DefaultNumeratorId);

            // PeriodKey / DisplayNumber: explicit empty-string / sentinel defaults.
            migrationBuilder.AddColumn<string>(
                name: "PeriodKey",
                table: "tickets",
                type: "TEXT",
                maxLength: 10,
                nullable: false,
                defaultValue: "");

            // Existing rows receive the sentinel here and are rewritten by the backfill UPDATE
            // below.
            migrationBuilder.AddColumn<string>(
                name: "DisplayNumber",
                table: "tickets",
                type: "TEXT",
                maxLength: 32,
                nullable: false,
                defaultValue: SentinelDisplayNumber);

            // Nullable with no default, so existing ticket types start with NULL rather than
            // pointing at the Default numerator.
            migrationBuilder.AddColumn<Guid>(
                name: "TicketNumeratorId",
                table: "ticket_types",
                type: "TEXT",
                nullable: true);

            // Existing tenant rows get a cutoff of 0 minutes.
            migrationBuilder.AddColumn<int>(
                name: "BusinessDayCutoffMinutes",
                table: "_tenant_metadata",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // The empty default is replaced for existing rows by the time-zone UPDATE further
            // down; only rows still holding '' are changed.
            migrationBuilder.AddColumn<string>(
                name: "BusinessTimeZoneId",
                table: "_tenant_metadata",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Guard: the unique index on a constant fails if _tenant_metadata holds more than one row.
            migrationBuilder.Sql(
                "CREATE UNIQUE INDEX ix_tenant_metadata_single_row_guard\r\n    ON _tenant_metadata ((1));\r\n" +
                "DROP INDEX ix_tenant_metadata_single_row_guard;");

            // Seed the Default numerator row for the existing tenant.
            migrationBuilder.Sql(
                "INSERT INTO ticket_numerators\r\n" +
                "    (Id, TenantId, Name, SystemKey, Prefix, PadWidth, ResetPolicy, HasIssued, CreatedAt)\r\n" +
                $"SELECT '{DefaultNumeratorIdText}', m.TenantId, '{DefaultNumeratorName}',\r\n" +
                $"       '{DefaultNumeratorSystemKey}', '', 0, 0, 0, datetime('now')\r\n" +
                "FROM _tenant_metadata m;");

            // Give existing tickets their TicketNumber as display number. Only rows still holding the
            // SentinelDisplayNumber placeholder are touched.
            migrationBuilder.Sql(
                "UPDATE tickets\r\nSET DisplayNumber = CAST(TicketNumber AS TEXT)\r\n" +
                $"WHERE DisplayNumber = '{SentinelDisplayNumber}';");

            // Default-fill the business time zone of existing tenant rows.
            migrationBuilder.Sql(
                "UPDATE _tenant_metadata\r\nSET BusinessTimeZoneId = " +
                "'Africa/Cairo'\r\n" +
                "WHERE BusinessTimeZoneId = '';");

            // Bring the HasIssued flag in line with write history: numerators that already have tickets are marked issued.
            migrationBuilder.Sql(
                "UPDATE ticket_numerators\r\nSET HasIssued = 1\r\nWHERE EXISTS " +
                "(SELECT 1 FROM tickets t WHERE t.TicketNumeratorId = ticket_numerators.Id);");

            // Supports lookups of tickets by numerator, such as the EXISTS check in the HasIssued
            // update.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_TicketNumeratorId",
                table: "tickets",
                column: "TicketNumeratorId");

            // Supports lookups of ticket types by numerator.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_types_TicketNumeratorId",
                table: "ticket_types",
                column: "TicketNumeratorId");

            // The old index would keep ticket numbers unique across a whole tenant. It is dropped
            // so a number may repeat under different numerators or periods. For example, ticket 1
            // may appear under two different PeriodKey values.
            migrationBuilder.DropIndex(
                name: "IX_tickets_TenantId_TicketNumber",
                table: "tickets");

            // Because every existing ticket shares the Default numerator and an empty PeriodKey,
            // existing rows satisfy this index exactly when they satisfied the old (TenantId,
            // TicketNumber) one.
            migrationBuilder.CreateIndex(
                name: "ix_tickets_numbering_unique",
                table: "tickets",
                columns:
                [
                    "TenantId",
                    "TicketNumeratorId",
                    "PeriodKey",
                    "TicketNumber",
                ],
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Guard: building this index fails if any tenant reuses a TicketNumber across
            // numerators or periods. Such rows could not satisfy the index restored at the end, so
            // the failure happens before any table, index or column below is dropped.
            migrationBuilder.Sql(
                "CREATE UNIQUE INDEX ix_tickets_rollback_guard ON tickets (TenantId, TicketNumber);\r\n" +
                "DROP INDEX ix_tickets_rollback_guard;");

            // The seeded Default row is dropped along with the table.
            migrationBuilder.DropTable(
                name: "ticket_numerators");

            // The indexes that cover the new tickets and ticket_types columns are removed before
            // those columns are dropped.
            migrationBuilder.DropIndex(
                name: "ix_tickets_numbering_unique",
                table: "tickets");

            migrationBuilder.DropIndex(
                name: "IX_tickets_TicketNumeratorId",
                table: "tickets");

            migrationBuilder.DropIndex(
                name: "IX_ticket_types_TicketNumeratorId",
                table: "ticket_types");

            // These drops discard all numbering data; ticket rows keep only their original
            // TicketNumber.
            migrationBuilder.DropColumn(
                name: "DisplayNumber",
                table: "tickets");

            migrationBuilder.DropColumn(
                name: "PeriodKey",
                table: "tickets");

            migrationBuilder.DropColumn(
                name: "TicketNumeratorId",
                table: "tickets");

            migrationBuilder.DropColumn(
                name: "TicketNumeratorId",
                table: "ticket_types");

            // These drops also discard the tenant's business-day settings, including the time zone
            // filled in by Up.
            migrationBuilder.DropColumn(
                name: "BusinessDayCutoffMinutes",
                table: "_tenant_metadata");

            migrationBuilder.DropColumn(
                name: "BusinessTimeZoneId",
                table: "_tenant_metadata");

            // Restores the per-tenant uniqueness that Up dropped; the guard at the start of Down
            // has already shown that the existing rows fit it.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_TicketNumber",
                table: "tickets",
                columns:
                [
                    "TenantId",
                    "TicketNumber",
                ],
                unique: true);
        }
    }
}
