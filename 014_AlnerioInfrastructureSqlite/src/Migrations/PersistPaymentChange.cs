/*
 * An Entity Framework Core migration that adds a required integer ChangeAmount column to the
 * payments table and removes it on rollback.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20260914235240_PersistPaymentChange")]
    public partial class PersistPaymentChange : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing payment rows get 0 here, because a non-nullable column added to a populated
            // table needs a value.
            migrationBuilder.AddColumn<long>(
                name: "ChangeAmount",
                table: "payments",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored ChangeAmount; reapplying Up brings the column
            // back only with its default of 0.
            migrationBuilder.DropColumn(
                name: "ChangeAmount",
                table: "payments");
        }
    }
}
