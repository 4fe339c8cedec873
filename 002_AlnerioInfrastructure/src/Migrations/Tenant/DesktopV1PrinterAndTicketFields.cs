/*
 * Moves the tenant database schema forward and back for desktop printing. Up adds two nullable
 * send timestamps (on tickets and order lines) and three printer connection and scope columns,
 * then creates a printer_routings table keyed by Id with two composite indexes. Down undoes each
 * of these steps, so rolling back discards any data stored in the new columns and table.
 */
#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <summary>
    /// Desktop V1 printer and ticket fields.
    ///
    /// <para><b>order_lines.SentAt</b> — Optional timestamp of when a line was sent.</para>
    ///
    /// <para><b>printers.ScopedToServer</b> — Flag that scopes a printer to a server
    /// (defaults to false).</para>
    ///
    /// <para><b>printers.ConnectionKind / ConnectionTarget</b> — How the printer is
    /// reached. Existing printers get ConnectionKind=0 and an empty target.</para>
    ///
    /// <para><b>tickets.SentToKitchenAt</b> — Optional timestamp of when a ticket was
    /// sent to the kitchen.</para>
    ///
    /// <para><b>printer_routings table</b> — Routes categories to printers. A category
    /// may have many printers; each printer/category pair is unique per tenant.</para>
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Alnerio.Infrastructure.Persistence.TenantDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260421050533_DesktopV1PrinterAndTicketFields")]
    public partial class DesktopV1PrinterAndTicketFields : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// Existing rows in tickets and order_lines get NULL for the new timestamp columns, because
        /// both are nullable and have no default.
        /// </summary>
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<System.DateTime>(
                name: "SentToKitchenAt",
                table: "tickets",
                type: "timestamp with time zone",
                nullable: true);

            // A non-nullable column added to a table that already has rows needs a default, so
            // every existing printer gets ConnectionKind 0.
            migrationBuilder.AddColumn<int>(
                name: "ConnectionKind",
                table: "printers",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Existing printers get an empty ConnectionTarget. New values longer than 200
            // characters are rejected by the varchar(200) type.
            migrationBuilder.AddColumn<string>(
                name: "ConnectionTarget",
                table: "printers",
                type: "character varying(200)",
                maxLength: 200,
                nullable: false,
                defaultValue: "");

            // Existing printers start with ScopedToServer set to false.
            migrationBuilder.AddColumn<bool>(
                name: "ScopedToServer",
                table: "printers",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<System.DateTime>(
                name: "SentAt",
                table: "order_lines",
                type: "timestamp with time zone",
                nullable: true);

            // Each row pairs one printer with one category for a tenant. CreatedBy is stored as an
            // integer, while the other identifiers are uuids.
            migrationBuilder.CreateTable(
                name: "printer_routings",
                columns: table => new
                {
                    Id = table.Column<System.Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<System.Guid>(type: "uuid", nullable: false),
                    PrinterId = table.Column<System.Guid>(type: "uuid", nullable: false),
                    CategoryId = table.Column<System.Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<System.DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedBy = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_printer_routings", x => x.Id);
                });

            // This index is not unique, so a category can appear in many rows, one per printer. It
            // covers queries that filter by TenantId and CategoryId.
            migrationBuilder.CreateIndex(
                name: "IX_printer_routings_TenantId_CategoryId",
                table: "printer_routings",
                columns: new[] { "TenantId", "CategoryId" });

            // This unique index makes the database reject a second row with the same TenantId,
            // PrinterId and CategoryId. For example, routing one printer to the same category
            // twice for one tenant fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_printer_routings_TenantId_PrinterId_CategoryId",
                table: "printer_routings",
                columns: new[] { "TenantId", "PrinterId", "CategoryId" },
                unique: true);
        }

        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The routing table is dropped before the columns, the reverse of the order in which
            // Up created it.
            migrationBuilder.DropTable(
                name: "printer_routings");

            migrationBuilder.DropColumn(
                name: "SentToKitchenAt",
                table: "tickets");

            migrationBuilder.DropColumn(
                name: "ConnectionKind",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "ConnectionTarget",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "ScopedToServer",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "SentAt",
                table: "order_lines");
        }
    }
}
