/*
 * Reverses a tenant-schema migration on PostgreSQL: it drops the two print-document tables and the
 * columns added to terminals, printers, print_jobs and departments. It then rebuilds the
 * rule_actions ActionType check without the 'ExecutePrintDocument' value. The constraint is
 * dropped first and re-added only after rows with that value are deleted.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    public partial class AddPrintDocuments : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "print_document_targets");

            migrationBuilder.DropTable(
                name: "print_documents");

            // Dropped here and re-created at the end with a narrower value list.
            migrationBuilder.DropCheckConstraint(
                name: "CK_rule_actions_ActionType",
                table: "rule_actions");

            migrationBuilder.DropColumn(
                name: "Kind",
                table: "terminals");

            migrationBuilder.DropColumn(
                name: "FallbackPrinterId",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "CopyNumber",
                table: "print_jobs");

            migrationBuilder.DropColumn(
                name: "DocumentId",
                table: "print_jobs");

            migrationBuilder.DropColumn(
                name: "MovedFromPrinterId",
                table: "print_jobs");

            migrationBuilder.DropColumn(
                name: "ReceiptPrinterId",
                table: "departments");

            // Deleting these rows must come before the check is re-added, since PostgreSQL
            // validates existing rows and would reject the constraint otherwise;
            // suppressTransaction false keeps the delete inside the migration's transaction.
            migrationBuilder.Sql(
                "DELETE FROM rule_actions WHERE \"ActionType\" = 'ExecutePrintDocument';",
                suppressTransaction: false);
            // This value list omits 'ExecutePrintDocument'.
            migrationBuilder.AddCheckConstraint(
                name: "CK_rule_actions_ActionType",
                table: "rule_actions",
                sql: "\"ActionType\" IN ('DeductInventory', 'ReverseInventory', 'Print', 'OpenDrawer', 'ChangeTicketState', 'UpdateEntityState', 'SetTag', 'ShowMessage', 'SendToKds')");
        }
    }
}
