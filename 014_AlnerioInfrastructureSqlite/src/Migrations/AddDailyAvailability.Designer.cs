#pragma warning disable CS0612 // Type or member is obsolete

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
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

            migrationBuilder.DropColumn(
                name: "DailyDrawn",
                table: "order_lines");
        }
    }
}
