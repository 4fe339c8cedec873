/*
 * Adds a required integer VoidedTotal column to the tickets table when applied with Entity
 * Framework Core, and drops it when rolled back.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261004184103_AddTicketVoidedTotal")]
    public partial class AddTicketVoidedTotal : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of 0 gives every existing ticket row a value, which a non-nullable
            // column needs.
            migrationBuilder.AddColumn<long>(
                name: "VoidedTotal",
                table: "tickets",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored voided totals, and reapplying Up resets them
            // to 0.
            migrationBuilder.DropColumn(
                name: "VoidedTotal",
                table: "tickets");
        }
    }
}
