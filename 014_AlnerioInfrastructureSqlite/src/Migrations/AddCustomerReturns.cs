/*
 * Rolls back the customer returns schema change: when Entity Framework Core reverts this
 * migration, its Down step removes the customer_returns table.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    public partial class AddCustomerReturns : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also discards every row in it, so reverting this migration loses
            // any stored return records.
            migrationBuilder.DropTable(
                name: "customer_returns");
        }
    }
}
