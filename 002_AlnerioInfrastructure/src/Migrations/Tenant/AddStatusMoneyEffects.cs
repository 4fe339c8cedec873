#nullable disable
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <summary>
    /// Two additions, no destructive changes.
    ///
    /// 1. <c>ticket_state_group_ticket_types.IsMain</c> (bool, default false):
    ///    marks the group↔ticket-type pair that is the main flow of that
    ///    ticket type. At most one main per (tenant, ticket type): enforced
    ///    by the filtered unique index
    ///    <c>UX_ticket_state_group_ticket_types_one_main</c> created here
    ///    (only rows with <c>IsMain</c> true are in the index).
    ///
    /// 2. <c>ticket_state_definitions.MoneyEffect</c> (int, default 0): the
    ///    money effect of entering this status, restricted to 0..3 by the
    ///    check constraint <c>CK_ticket_state_definitions_MoneyEffect</c>.
    /// </summary>
    [DbContext(typeof(TenantDbContext))]
    [Migration("20261018165827_AddStatusMoneyEffects")]
    public partial class AddStatusMoneyEffects : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a default so existing rows get false.
            migrationBuilder.AddColumn<bool>(
                name: "IsMain",
                table: "ticket_state_group_ticket_types",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "MoneyEffect",
                table: "ticket_state_definitions",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Only rows with IsMain true enter this index, so any number of non-main rows per
            // (TenantId, TicketTypeId) is allowed, but a second true row fails. Since every
            // existing row gets false just above, the index builds without conflict.
            migrationBuilder.CreateIndex(
                name: "UX_ticket_state_group_ticket_types_one_main",
                table: "ticket_state_group_ticket_types",
                columns: new[] { "TenantId", "TicketTypeId" },
                unique: true,
                filter: "\"IsMain\"");

            // Added after the column so existing rows already hold the default 0, which passes the
            // check. A write of 4 or -1 is rejected by the database regardless of application
            // code.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ticket_state_definitions_MoneyEffect",
                table: "ticket_state_definitions",
                sql: "\"MoneyEffect\" BETWEEN 0 AND 3");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Index and constraint go before the columns they reference. PostgreSQL would drop
            // them with the column anyway, but explicit drops keep the order the reverse of Up.
            migrationBuilder.DropIndex(
                name: "UX_ticket_state_group_ticket_types_one_main",
                table: "ticket_state_group_ticket_types");

            migrationBuilder.DropCheckConstraint(
                name: "CK_ticket_state_definitions_MoneyEffect",
                table: "ticket_state_definitions");

            migrationBuilder.DropColumn(
                name: "IsMain",
                table: "ticket_state_group_ticket_types");

            migrationBuilder.DropColumn(
                name: "MoneyEffect",
                table: "ticket_state_definitions");
        }
    }
}
