/*
 * Adds nullable TEXT columns VoidedAt to tickets and ZReportSnapshot to shifts, and Down drops
 * both again, so rolling back discards any values stored in them.
 */
#nullable disable

using System;
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261004140246_AddShiftZReportSnapshotAndTicketVoidedAt")]
    public partial class AddShiftZReportSnapshotAndTicketVoidedAt : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing ticket rows need no default value and keep null here; the
            // DateTime is stored as SQLite TEXT.
            migrationBuilder.AddColumn<DateTime>(
                name: "VoidedAt",
                table: "tickets",
                type: "TEXT",
                nullable: true);

            // Also nullable, so shifts that existed before this step hold null until a snapshot is
            // written.
            migrationBuilder.AddColumn<string>(
                name: "ZReportSnapshot",
                table: "shifts",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "VoidedAt",
                table: "tickets");

            migrationBuilder.DropColumn(
                name: "ZReportSnapshot",
                table: "shifts");
        }
    }
}
