/*
 * EF Core migration for the SQLite context that adds a nullable TrialAnchor text column to
 * _tenant_metadata, and drops it when rolled back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Alnerio.Infrastructure.Sqlite.Persistence;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261005002723_AddTrialAnchor")]
    public partial class AddTrialAnchor : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no value; the TEXT column does not enforce the 200
            // limit.
            migrationBuilder.AddColumn<string>(
                name: "TrialAnchor",
                table: "_tenant_metadata",
                type: "TEXT",
                maxLength: 200,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any values stored in this column.
            migrationBuilder.DropColumn(
                name: "TrialAnchor",
                table: "_tenant_metadata");
        }
    }
}
