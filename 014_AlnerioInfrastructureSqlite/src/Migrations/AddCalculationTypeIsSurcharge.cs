/*
 * Adds a required IsSurcharge flag to calculation_types and sets it on existing non-tax rows whose
 * Arabic or English name matches the given values; Down removes the column.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations;

/// <inheritdoc />
[DbContext(typeof(SqliteDbContext))]
[Migration("20261004090359_AddCalculationTypeIsSurcharge")]
public partial class AddCalculationTypeIsSurcharge : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // SQLite stores the bool as 0/1 INTEGER, and the false default fills existing rows so NOT
        // NULL holds before the UPDATE sets matches to 1.
        migrationBuilder.AddColumn<bool>(
            name: "IsSurcharge",
            table: "calculation_types",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        // Существующую услугу (не налог) помечаем как настоящую надбавку.
        migrationBuilder.Sql(
            "UPDATE calculation_types SET IsSurcharge = 1 WHERE IsTax = 0 AND (NameAr = 'خدمة' OR NameEn = 'Service 12%');");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column also discards the flags set by Up.
        migrationBuilder.DropColumn(
            name: "IsSurcharge",
            table: "calculation_types");
    }
}
