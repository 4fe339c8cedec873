/*
 * Tenant database schema step: Up adds a string-mapped jsonb column to the order lines table, and
 * Down drops that same column so the migration can be reverted.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using MigrationBase = Microsoft.EntityFrameworkCore.Migrations.Migration;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

/// <summary>
/// Adds the <c>CustomizationsJson</c> column to <c>kds_order_lines</c>.
///
/// Nullable jsonb so legacy rows that predate this migration remain valid.
/// </summary>
[DbContext(typeof(Alnerio.Infrastructure.Persistence.TenantDbContext))]
[Migration("20260506121005_AddKdsOrderLineCustomizationsJson")]
public partial class AddKdsOrderLineCustomizationsJson : MigrationBase
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "CustomizationsJson",
            table: "kds_order_lines",
            type: "jsonb",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Any stored customization data is lost here; running Up again recreates the column with
        // null in every existing row.
        migrationBuilder.DropColumn(
            name: "CustomizationsJson",
            table: "kds_order_lines");
    }
}
