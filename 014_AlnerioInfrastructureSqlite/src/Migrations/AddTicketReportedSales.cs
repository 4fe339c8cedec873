/*
 * Adds two required integer columns, ReportedSales and ReportedTax, to the tickets table, then
 * fills them from GrandTotal and TotalTax for qualifying tickets; Down drops both columns. The
 * backfill SQL has to run after both AddColumn calls, because it writes to the new columns.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations;

/// <inheritdoc />
[DbContext(typeof(SqliteDbContext))]
[Migration("20261004145930_AddTicketReportedSales")]
public partial class AddTicketReportedSales : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The default of 0 is needed to add a non-null column to existing rows, and it stays 0 on
        // tickets the backfill skips, such as open ones or those in open shifts.
        migrationBuilder.AddColumn<long>(
            name: "ReportedSales",
            table: "tickets",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0L);

        migrationBuilder.AddColumn<long>(
            name: "ReportedTax",
            table: "tickets",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0L);

        // Backfill reported figures for paid or closed tickets in closed shifts
        // so historical totals stay unchanged.
        migrationBuilder.Sql(@"UPDATE ""tickets""
SET ""ReportedSales"" = ""GrandTotal"", ""ReportedTax"" = ""TotalTax""
WHERE ""State"" IN ('Paid', 'Closed')
  AND EXISTS (SELECT 1 FROM ""shifts"" AS s WHERE s.""Id"" = ""tickets"".""ShiftId"" AND s.""Status"" = 'Closed');");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the columns discards every stored reported value, and running Up again
        // recomputes them only from current totals.
        migrationBuilder.DropColumn(
            name: "ReportedSales",
            table: "tickets");

        migrationBuilder.DropColumn(
            name: "ReportedTax",
            table: "tickets");
    }
}
