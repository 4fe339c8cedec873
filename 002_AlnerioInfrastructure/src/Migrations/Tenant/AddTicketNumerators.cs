/*
 * Reshapes the tenant database so tickets are numbered through numerator rows rather than by one
 * tenant-wide number. Up creates ticket_numerators and adds the linking and numbering columns with
 * temporary defaults. It then seeds one default numerator for the tenant, backfills existing rows,
 * adds indexes and foreign keys, and finally removes the temporary defaults. The constants tie
 * these steps together: one fixed numerator Id is both the tickets column default and the seeded
 * row's key, and the sentinel is both a column default and the backfill's match value. Down first
 * checks that the old uniqueness still holds, then removes everything Up added and restores the
 * former unique index.
 */
using System;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    [DbContext(typeof(TenantDbContext))]
    [Migration("20261001044439_AddTicketNumerators")]
    public partial class AddTicketNumerators : Migration
    {
        /// <summary>
        /// Values for the seeded default numerator row, spliced into the INSERT below.
        /// </summary>
        private const string DefaultNumeratorSystemKey = "default";
        private const string DefaultNumeratorName = "Default";
        /// <summary>
        /// Temporary default for DisplayNumber that marks rows not yet backfilled. The SQL UPDATE
        /// further down spells the same escape sequence and must stay in step with this constant.
        /// </summary>
        private const string SentinelDisplayNumber = "\x1Fpending";
        /// <summary>
        /// Fixed key shared by the TicketNumeratorId column default and the seeded numerator row,
        /// so existing tickets point at that row once it is inserted.
        /// </summary>
        private static readonly Guid DefaultNumeratorId = new("0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0");

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "ticket_numerators",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    SystemKey = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Prefix = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    PadWidth = table.Column<int>(type: "integer", nullable: false),
                    ResetPolicy = table.Column<int>(type: "integer", nullable: false),
                    HasIssued = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_ticket_numerators", x => x.Id));

            // PostgreSQL treats NULLs as distinct in a plain unique index, so this allows only one
            // row per tenant for each non-null SystemKey but any number of rows whose SystemKey is
            // null.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_numerators_TenantId_SystemKey",
                table: "ticket_numerators",
                columns: new[] { "TenantId", "SystemKey" },
                unique: true);

            // The non-null default gives every existing ticket the default numerator's Id in one
            // step. The foreign key is added only after that row has been seeded.
            migrationBuilder.AddColumn<Guid>(
                name: "TicketNumeratorId",
                table: "tickets",
                type: "uuid",
                nullable: false,
                defaultValue: DefaultNumeratorId);

            migrationBuilder.AddColumn<string>(
                name: "PeriodKey",
                table: "tickets",
                type: "character varying(10)",
                maxLength: 10,
                nullable: false,
                defaultValue: "");

            // Existing rows receive the sentinel here and are rewritten from TicketNumber by the
            // backfill below.
            migrationBuilder.AddColumn<string>(
                name: "DisplayNumber",
                table: "tickets",
                type: "character varying(32)",
                maxLength: 32,
                nullable: false,
                defaultValue: SentinelDisplayNumber);

            // Nullable and never backfilled, so existing ticket types start with no numerator
            // assigned.
            migrationBuilder.AddColumn<Guid>(
                name: "TicketNumeratorId",
                table: "ticket_types",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "BusinessDayCutoffMinutes",
                table: "_tenant_metadata",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "BusinessTimeZoneId",
                table: "_tenant_metadata",
                type: "text",
                nullable: false,
                defaultValue: "");

            // Runs before the seeding INSERT, which emits one row per metadata row with the same
            // fixed Id. With two metadata rows, the second insert would collide on the primary key
            // and be silently dropped by ON CONFLICT DO NOTHING, so the migration aborts instead.
            migrationBuilder.Sql(
                """
                DO $$
                BEGIN
                    IF (SELECT COUNT(*) FROM _tenant_metadata) > 1 THEN
                        RAISE EXCEPTION 'AddTicketNumerators: _tenant_metadata holds more than one row';
                    END IF;
                END $$;
                """);

            // ON CONFLICT DO NOTHING skips the insert when a row with this Id, or with this tenant
            // and system key, already exists. The NOW() AT TIME ZONE 'UTC' expression stores the
            // current UTC wall-clock time.
            migrationBuilder.Sql(
                $"""
                INSERT INTO ticket_numerators
                    ("Id", "TenantId", "Name", "SystemKey", "Prefix", "PadWidth", "ResetPolicy", "HasIssued", "CreatedAt")
                SELECT '{DefaultNumeratorId}', m."TenantId", '{DefaultNumeratorName}', '{DefaultNumeratorSystemKey}', '', 0, 0, FALSE, NOW() AT TIME ZONE 'UTC'
                FROM _tenant_metadata m
                ON CONFLICT DO NOTHING;
                """);

            // Only rows still holding the sentinel are rewritten, so any DisplayNumber already set
            // to something else is left as it is. For example, TicketNumber 42 becomes '42'.
            migrationBuilder.Sql(
                """
                UPDATE tickets
                SET "DisplayNumber" = "TicketNumber"::text
                WHERE "DisplayNumber" = E'\x1Fpending';
                """);

            // Fills only metadata rows that kept the column default, giving them a concrete
            // time-zone identifier.
            migrationBuilder.Sql(
                """
                UPDATE _tenant_metadata
                SET "BusinessTimeZoneId" = 'Africa/Cairo'
                WHERE "BusinessTimeZoneId" = '';
                """);

            // After the backfill, every existing ticket references the default numerator. That
            // numerator is therefore marked as issued exactly when the tenant already has tickets.
            migrationBuilder.Sql(
                """
                UPDATE ticket_numerators n
                SET "HasIssued" = TRUE
                WHERE EXISTS (SELECT 1 FROM tickets t WHERE t."TicketNumeratorId" = n."Id");
                """);

            migrationBuilder.CreateIndex(
                name: "IX_tickets_TicketNumeratorId",
                table: "tickets",
                column: "TicketNumeratorId");

            migrationBuilder.CreateIndex(
                name: "IX_ticket_types_TicketNumeratorId",
                table: "ticket_types",
                column: "TicketNumeratorId");

            // Restrict refuses to delete a numerator while tickets or ticket types still reference
            // it.
            migrationBuilder.AddForeignKey(
                name: "FK_tickets_ticket_numerators_TicketNumeratorId",
                table: "tickets",
                column: "TicketNumeratorId",
                principalTable: "ticket_numerators",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ticket_types_ticket_numerators_TicketNumeratorId",
                table: "ticket_types",
                column: "TicketNumeratorId",
                principalTable: "ticket_numerators",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // The old unique index on tenant and number is replaced by one that is unique only
            // within a numerator and period.
            migrationBuilder.DropIndex(
                name: "IX_tickets_TenantId_TicketNumber",
                table: "tickets");

            // Existing rows all share one numerator and one PeriodKey value, so the old
            // tenant-and-number uniqueness guarantees this index can be built over them.
            migrationBuilder.CreateIndex(
                name: "ix_tickets_numbering_unique",
                table: "tickets",
                columns: new[] { "TenantId", "TicketNumeratorId", "PeriodKey", "TicketNumber" },
                unique: true);

            // Removes the default used only for backfilling, so later inserts get no implicit
            // numerator.
            migrationBuilder.AlterColumn<Guid>(
                name: "TicketNumeratorId",
                table: "tickets",
                type: "uuid",
                nullable: false,
                oldClrType: typeof(Guid),
                oldType: "uuid",
                oldDefaultValue: DefaultNumeratorId);

            // Removes the sentinel default for the same reason, so a new ticket cannot silently
            // receive the placeholder.
            migrationBuilder.AlterColumn<string>(
                name: "DisplayNumber",
                table: "tickets",
                type: "character varying(32)",
                maxLength: 32,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(32)",
                oldMaxLength: 32,
                oldDefaultValue: SentinelDisplayNumber);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Once duplicate numbers exist, rolling back would make the legacy
            // IX_tickets_TenantId_TicketNumber CREATE fail mid-migration.
            // Guard it with a clear restore-from-backup message.
            migrationBuilder.Sql(
                """
                DO $$
                BEGIN
                    IF EXISTS (
                        SELECT 1 FROM tickets
                        GROUP BY "TenantId", "TicketNumber"
                        HAVING COUNT(*) > 1
                    ) THEN
                        RAISE EXCEPTION 'Cannot roll back AddTicketNumerators: duplicate ticket numbers exist. Restore a pre-upgrade backup instead.';
                    END IF;
                END $$;
                """);

            // Both foreign keys must go before the principal table can be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_ticket_types_ticket_numerators_TicketNumeratorId",
                table: "ticket_types");

            migrationBuilder.DropForeignKey(
                name: "FK_tickets_ticket_numerators_TicketNumeratorId",
                table: "tickets");

            migrationBuilder.DropTable(
                name: "ticket_numerators");

            // These indexes go before their columns are dropped, and the legacy index is recreated
            // last, once the extra columns no longer exist.
            migrationBuilder.DropIndex(
                name: "ix_tickets_numbering_unique",
                table: "tickets");

            migrationBuilder.DropIndex(
                name: "IX_tickets_TicketNumeratorId",
                table: "tickets");

            migrationBuilder.DropIndex(
                name: "IX_ticket_types_TicketNumeratorId",
                table: "ticket_types");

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

            // Dropping the columns discards the per-tenant cutoff and time-zone settings.
            migrationBuilder.DropColumn(
                name: "BusinessDayCutoffMinutes",
                table: "_tenant_metadata");

            migrationBuilder.DropColumn(
                name: "BusinessTimeZoneId",
                table: "_tenant_metadata");

            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_TicketNumber",
                table: "tickets",
                columns: new[] { "TenantId", "TicketNumber" },
                unique: true);
        }
    }
}
