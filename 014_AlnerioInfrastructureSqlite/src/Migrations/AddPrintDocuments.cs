/*
 * Rolls back the print-document schema change when Entity Framework Core runs Down: it drops two
 * document tables, then removes the columns added to terminals, printers, print_jobs and
 * departments, and any data in them is lost.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    public partial class AddPrintDocuments : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The tables are dropped before any column removal.
            migrationBuilder.DropTable(
                name: "print_document_targets");

            migrationBuilder.DropTable(
                name: "print_documents");

            migrationBuilder.DropColumn(
                name: "Kind",
                table: "terminals");

            migrationBuilder.DropColumn(
                name: "FallbackPrinterId",
                table: "printers");

            // print_jobs loses three columns, including DocumentId, so existing job rows keep no
            // link to any document.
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
        }
    }
}
