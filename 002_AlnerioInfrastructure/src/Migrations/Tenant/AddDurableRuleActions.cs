/*
 * Lets the deferred_events Kind column accept 'RuleAction' rows, and Down restores the previous
 * list of allowed kinds. Each direction drops the check constraint and re-adds it under the same
 * name, because the migration builder has no way to alter a constraint's condition in place.
 */
namespace Alnerio.Infrastructure.Migrations.Tenant;

using Alnerio.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

[DbContext(typeof(TenantDbContext))]
[Migration("20261021141514_AddDurableRuleActions")]
public partial class AddDurableRuleActions : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The drop must come first, since adding a constraint with the same name while the old one
        // exists would collide.
        migrationBuilder.DropCheckConstraint(
            name: "CK_deferred_events_Kind",
            table: "deferred_events");

        migrationBuilder.AddCheckConstraint(
            name: "CK_deferred_events_Kind",
            table: "deferred_events",
            sql: "\"Kind\" IN ('TicketStateChanged', 'TicketStatusChanged', 'TicketVoided', 'TicketCreated', 'ReceiptIssuance', 'FollowRetry', 'PrintBell', 'RuleAction')");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropCheckConstraint(
            name: "CK_deferred_events_Kind",
            table: "deferred_events");

        // Adding the constraint checks existing rows, so reverting fails while any row still has
        // Kind 'RuleAction'.
        migrationBuilder.AddCheckConstraint(
            name: "CK_deferred_events_Kind",
            table: "deferred_events",
            sql: "\"Kind\" IN ('TicketStateChanged', 'TicketStatusChanged', 'TicketVoided', 'TicketCreated', 'ReceiptIssuance', 'FollowRetry', 'PrintBell')");
    }
}
