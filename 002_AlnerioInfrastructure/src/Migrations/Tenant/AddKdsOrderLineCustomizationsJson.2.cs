/*
 * Schema migration that uses raw PostgreSQL statements to add a customizations column to
 * kds_order_lines in Up and remove it in Down.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

/// <inheritdoc />
/// <summary>
/// Adds the JSONB customizations_json column to kds_order_lines.
/// </summary>
public partial class AddKdsOrderLineCustomizationsJson : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // With no NOT NULL or default, existing rows get NULL, so nothing needs backfilling.
        migrationBuilder.Sql("""
            ALTER TABLE kds_order_lines
                ADD COLUMN customizations_json JSONB;
            """);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back drops the column along with any customization data stored in it.
        migrationBuilder.Sql("""
            ALTER TABLE kds_order_lines
                DROP COLUMN customizations_json;
            """);
    }
}
