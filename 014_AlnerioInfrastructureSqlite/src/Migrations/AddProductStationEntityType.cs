/*
 * Entity Framework Core migration for the SQLite context that adds a nullable StationEntityTypeId
 * column to the products table and drops it on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Alnerio.Infrastructure.Sqlite.Persistence.SqliteDbContext))]
    [Migration("20261019082559_AddProductStationEntityType")]
    public partial class AddProductStationEntityType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing product rows get null and need no default;
            // the Guid is stored as SQLite TEXT.
            migrationBuilder.AddColumn<Guid>(
                name: "StationEntityTypeId",
                table: "products",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any StationEntityTypeId values stored since Up ran.
            migrationBuilder.DropColumn(
                name: "StationEntityTypeId",
                table: "products");
        }
    }
}
