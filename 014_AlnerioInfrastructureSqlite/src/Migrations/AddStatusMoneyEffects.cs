/*
 * Schema migration for the SQLite database: Up adds a boolean flag column and an integer column,
 * each non-null with a default so existing rows get a value, then a filtered unique index over the
 * flag; Down removes them in reverse order.
 */
#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Alnerio.Infrastructure.Sqlite.Persistence;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Migrations;
    /// <inheritdoc />
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261018165854_AddStatusMoneyEffects")]
    public partial class AddStatusMoneyEffects : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite stores the bool as INTEGER, and the false default leaves every existing row
            // at 0.
            migrationBuilder.AddColumn<bool>(
                name: "IsMain",
                table: "ticket_state_group_ticket_types",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Existing rows get 0.
            migrationBuilder.AddColumn<int>(
                name: "MoneyEffect",
                table: "ticket_state_definitions",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Only rows whose IsMain is 1 enter the index, so each TenantId and TicketTypeId pair
            // allows at most one such row. All existing rows are 0, so no duplicates block
            // creation.
            migrationBuilder.CreateIndex(
                name: "UX_ticket_state_group_ticket_types_one_main",
                table: "ticket_state_group_ticket_types",
                columns: new[] { "TenantId", "TicketTypeId" },
                unique: true,
                filter: "\"IsMain\" = 1");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped first because its filter refers to IsMain.
            migrationBuilder.DropIndex(
                name: "UX_ticket_state_group_ticket_types_one_main",
                table: "ticket_state_group_ticket_types");

            migrationBuilder.DropColumn(
                name: "IsMain",
                table: "ticket_state_group_ticket_types");

            migrationBuilder.DropColumn(
                name: "MoneyEffect",
                table: "ticket_state_definitions");
        }
    }
}
