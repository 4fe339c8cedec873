/*
 * An EF Core migration that adds a nullable 64-bit integer column to order_lines on apply and
 * removes it on rollback.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations;

/// <summary>
/// Spalte <c>DrawnUnitFactor</c> an <c>order_lines</c> nachrüsten — nullable,
/// Altdaten stehen auf NULL.
/// </summary>
public partial class AddS18dDrawnUnitFactor : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is nullable, no default value is needed for rows that already exist.
        migrationBuilder.AddColumn<long>(
            name: "DrawnUnitFactor",
            table: "order_lines",
            type: "INTEGER",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards any stored factors, so re-applying brings the column back empty.
        migrationBuilder.DropColumn(
            name: "DrawnUnitFactor",
            table: "order_lines");
    }
}
