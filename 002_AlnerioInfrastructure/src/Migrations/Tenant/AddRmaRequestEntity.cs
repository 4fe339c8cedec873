/*
 * Rolling back this tenant-database migration removes the rma_requests table through Entity
 * Framework Core's migration builder.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    public partial class AddRmaRequestEntity : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also discards every row stored in it, so rolling back loses that
            // data.
            migrationBuilder.DropTable(
                name: "rma_requests");
        }
    }
}
