/*
 * Adds a required integer PrintMode column to the printers table through an Entity Framework Core
 * migration tied to TenantDbContext, and Down removes it again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    [DbContext(typeof(TenantDbContext))]
    [Migration("20260504210630_AddPrinterPrintMode")]
    public partial class AddPrinterPrintMode : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, the default of 1 is what every existing printer
            // row receives when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "PrintMode",
                table: "printers",
                type: "integer",
                nullable: false,
                defaultValue: 1);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored PrintMode value, so reapplying Up resets
            // all rows to 1.
            migrationBuilder.DropColumn(
                name: "PrintMode",
                table: "printers");
        }
    }
}
