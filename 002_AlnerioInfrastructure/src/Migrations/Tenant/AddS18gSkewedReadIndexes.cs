using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    [DbContext(typeof(TenantDbContext))]
    [Migration("20261102045353_AddS18gSkewedReadIndexes")]
    public partial class AddS18gSkewedReadIndexes : Migration
    {
        /// <summary>
        /// Drops and recreates under the same name because an index's filter cannot be changed in
        /// place; the drop must come first or the create fails on the name clash.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Replace the existing IX_tickets_CustomerId index with a partial
            // index covering only non-null customer ids.
            migrationBuilder.DropIndex("IX_tickets_CustomerId", "tickets");

            // Rows with a null CustomerId are left out, so a query needs a CustomerId IS NOT NULL
            // condition, or an equality on CustomerId, for the planner to use this index.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_CustomerId",
                table: "tickets",
                column: "CustomerId",
                unique: false,
                filter: "\"CustomerId\" IS NOT NULL");

            // Partial index of "live" tickets keyed on (BranchId, CreatedAt),
            // limited to the New, Open, Locked and Paid states.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_Live",
                table: "tickets",
                columns: new[] { "BranchId", "CreatedAt" },
                unique: false,
                filter: "\"State\" IN ('New', 'Open', 'Locked', 'Paid')");
        }

        /// <summary>
        /// Both indexes are dropped before the plain one is recreated, since the filtered index
        /// still holds the name IX_tickets_CustomerId.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex("IX_tickets_CustomerId", "tickets");
            migrationBuilder.DropIndex("IX_tickets_Live", "tickets");

            // Restore the unfiltered CustomerId index.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_CustomerId",
                table: "tickets",
                column: "CustomerId");
        }
    }
}
