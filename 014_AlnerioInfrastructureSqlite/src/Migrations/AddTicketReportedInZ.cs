using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    /// <summary>
    /// Adiciona <c>tickets.ReportedInZ</c>: o flag permanente de "este ticket
    /// entrou no espelho da Z".
    ///
    /// O <see cref="Up"/> faz o backfill, pra nao zerar o que ja foi consolidado em Z:
    /// todo ticket com algum fiscal (Sales/Tax) ja reportado ganha
    /// <c>ReportedInZ = 1</c>, assim como os tickets Paid/Closed de turnos
    /// fechados sem ZReportSnapshot.
    /// </summary>
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261005011202_AddTicketReportedInZ")]
    public partial class AddTicketReportedInZ : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is added NOT NULL with default false, so every existing ticket starts at
            // 0 and only the UPDATE below sets 1. The UPDATE must run after this step, because it
            // writes to this column. SQLite has no boolean type, so the flag is stored as INTEGER
            // 0 or 1.
            migrationBuilder.AddColumn<bool>(
                name: "ReportedInZ",
                table: "tickets",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Backfill dos tickets que ja tinham fiscal reportado antes da flag,
            // e dos tickets Paid/Closed de turnos fechados sem ZReportSnapshot.
            migrationBuilder.Sql(
                """
                UPDATE "tickets"
                SET "ReportedInZ" = 1
                WHERE "ReportedSales" <> 0 OR "ReportedTax" <> 0
                   OR ("State" IN ('Paid', 'Closed') AND EXISTS (
                        SELECT 1 FROM "shifts" AS s
                        WHERE s."Id" = "tickets"."ShiftId" AND s."Status" = 'Closed' AND s."ZReportSnapshot" IS NULL));
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every flag value. Running Up again rebuilds only the
            // values its backfill rule derives.
            migrationBuilder.DropColumn(
                name: "ReportedInZ",
                table: "tickets");
        }
    }
}
