/*
 * Applies one tenant-database schema step with EF Core on PostgreSQL. Up adds a nullable column to
 * entity_screens, creates telemetry_daily_claims with a unique per-tenant, per-key, per-day index,
 * and adds indexes on tickets and print_jobs, two of them partial. Down undoes each change,
 * dropping the new table before the remaining indexes and the column.
 */
using System;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

[DbContext(typeof(TenantDbContext))]
[Migration("20261028135810_AddS18b2LaneSchema")]
public partial class AddS18b2LaneSchema : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing entity_screens rows get NULL and need no default.
        migrationBuilder.AddColumn<long>(
            name: "BackgroundImageVersion",
            table: "entity_screens",
            type: "bigint",
            nullable: true);

        // Id is the primary key; uniqueness of TenantId, ClaimKey and Day comes from the index
        // created at the end of Up.
        migrationBuilder.CreateTable(
            name: "telemetry_daily_claims",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                ClaimKey = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                Day = table.Column<DateOnly>(type: "date", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_telemetry_daily_claims", x => x.Id);
            });

        // Column order matters: PostgreSQL can use this index for conditions on a leading prefix,
        // such as BranchId alone or BranchId and State.
        migrationBuilder.CreateIndex(
            name: "IX_tickets_ChangedSales",
            table: "tickets",
            columns: new[] { "BranchId", "State", "GrandTotal", "ReportedSales", "TotalTax", "ReportedTax" });

        // Partial index holding only rows where VoidShiftId is set; the quotes keep the mixed-case
        // column name from being folded to lowercase.
        migrationBuilder.CreateIndex(
            name: "IX_tickets_VoidShiftId",
            table: "tickets",
            column: "VoidShiftId",
            filter: "\"VoidShiftId\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_print_jobs_InFlight",
            table: "print_jobs",
            column: "InFlightSince",
            filter: "\"InFlightSince\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_telemetry_daily_claims_Day",
            table: "telemetry_daily_claims",
            column: "Day");

        // A second row with the same TenantId, ClaimKey and Day fails with a unique violation.
        migrationBuilder.CreateIndex(
            name: "IX_telemetry_daily_claims_TenantId_ClaimKey_Day",
            table: "telemetry_daily_claims",
            columns: new[] { "TenantId", "ClaimKey", "Day" },
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes both of its indexes, so they need no DropIndex.
        migrationBuilder.DropTable(
            name: "telemetry_daily_claims");

        migrationBuilder.DropIndex(
            name: "IX_tickets_ChangedSales",
            table: "tickets");

        migrationBuilder.DropIndex(
            name: "IX_tickets_VoidShiftId",
            table: "tickets");

        migrationBuilder.DropIndex(
            name: "IX_print_jobs_InFlight",
            table: "print_jobs");

        // Any stored values in this column are lost.
        migrationBuilder.DropColumn(
            name: "BackgroundImageVersion",
            table: "entity_screens");
    }
}
