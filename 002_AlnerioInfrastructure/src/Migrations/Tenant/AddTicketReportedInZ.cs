using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    [DbContext(typeof(global::Alnerio.Infrastructure.Persistence.TenantDbContext))]
    [Migration("20261005011127_AddTicketReportedInZ")]
    /// <inheritdoc />
    public partial class AddTicketReportedInZ : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default with NOT NULL gives every existing row a definite value, so the
            // backfill below only has to switch qualifying tickets to true and never handles NULL.
            // A NULL "ReportedSales" or "ReportedTax" fails the <> 0 test and leaves the flag
            // false.
            migrationBuilder.AddColumn<bool>(
                name: "ReportedInZ",
                table: "tickets",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Orden garantizado: AddColumn crea primero ReportedInZ con DEFAULT false y NOT NULL
            // para todas las filas existentes; el UPDATE siguiente corre después y completa el
            // backfill: marca como informado un ticket con importes reportados, o bien un
            // ticket Paid/Closed cuyo turno ya cerró sin snapshot de Z.
            migrationBuilder.Sql(
                """
                UPDATE tickets AS t
                SET "ReportedInZ" = TRUE
                WHERE t."ReportedSales" <> 0 OR t."ReportedTax" <> 0
                   OR (t."State" IN ('Paid', 'Closed') AND EXISTS (
                        SELECT 1 FROM shifts AS s
                        WHERE s."Id" = t."ShiftId" AND s."Status" = 'Closed' AND s."ZReportSnapshot" IS NULL));
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored flag. Running Up again rebuilds flags only
            // from the backfill rule, not from values set after this migration.
            migrationBuilder.DropColumn(
                name: "ReportedInZ",
                table: "tickets");
        }
    }
}
