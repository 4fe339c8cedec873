/*
 * Adds a nullable StoreId uuid column to daily_availability_days and widens the Kind check on
 * daily_availability_adjustments to also accept 'Reopen'. Down reverses both changes in the order
 * that keeps existing rows valid.
 */
using System;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    [DbContext(typeof(TenantDbContext))]
    [Migration("20261019083233_AddDailyAvailabilityDayStore")]
    public partial class AddDailyAvailabilityDayStore : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The check is replaced rather than altered, so it is dropped and re-added under the
            // same name with the wider list.
            migrationBuilder.DropCheckConstraint(
                name: "CK_daily_availability_adjustments_Kind",
                table: "daily_availability_adjustments");

            // Nullable, so existing day rows need no value when the column appears.
            migrationBuilder.AddColumn<Guid>(
                name: "StoreId",
                table: "daily_availability_days",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddCheckConstraint(
                name: "CK_daily_availability_adjustments_Kind",
                table: "daily_availability_adjustments",
                sql: "\"Kind\" IN ('Add', 'Set', 'Reopen')");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // 'Reopen' rows are deleted first because the narrower check added below would reject
            // them and fail to apply; those rows are lost on rollback.
            migrationBuilder.DeleteData(
                table: "daily_availability_adjustments",
                keyColumn: "Kind",
                keyValue: "Reopen");

            migrationBuilder.DropCheckConstraint(
                name: "CK_daily_availability_adjustments_Kind",
                table: "daily_availability_adjustments");

            // Any stored StoreId values are discarded with the column.
            migrationBuilder.DropColumn(
                name: "StoreId",
                table: "daily_availability_days");

            migrationBuilder.AddCheckConstraint(
                name: "CK_daily_availability_adjustments_Kind",
                table: "daily_availability_adjustments",
                sql: "\"Kind\" IN ('Add', 'Set')");
        }
    }
}
