/*
 * Rolls back the daily availability schema by dropping three tables and then the DailyDrawn column
 * on order_lines, in the order written.
 */
namespace Alnerio.Infrastructure.Migrations.Tenant;

using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

public partial class AddDailyAvailability : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "daily_availability_adjustments");

        migrationBuilder.DropTable(
            name: "daily_availability_days");

        migrationBuilder.DropTable(
            name: "product_daily_availability");

        // Any values stored in this column on existing order lines are discarded, and this method
        // does not restore them.
        migrationBuilder.DropColumn(
            name: "DailyDrawn",
            table: "order_lines");
    }
}
