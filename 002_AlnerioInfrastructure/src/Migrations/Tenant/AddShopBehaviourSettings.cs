/*
 * Schema change applied through EF Core against the TenantDbContext model: Up adds twelve columns
 * across three tables and Down drops exactly those twelve again. Nine of them are non-nullable and
 * carry defaults, so rows already present receive that default when the column is added instead of
 * violating the NOT NULL constraint. The three _tenant_metadata columns are nullable with no
 * default, so existing rows read NULL until written. The Migration attribute id fixes where this
 * step falls in the ordered history EF Core applies and rolls back.
 */
using System;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    [DbContext(typeof(TenantDbContext))]
    [Migration("20261019120331_AddShopBehaviourSettings")]
    public partial class AddShopBehaviourSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing ticket_types rows receive "Confirm", 7 characters and so within the
            // 20-character limit; longer values would be rejected by the column type.
            migrationBuilder.AddColumn<string>(
                name: "RequiredEntitiesMode",
                table: "ticket_types",
                type: "character varying(20)",
                maxLength: 20,
                nullable: false,
                defaultValue: "Confirm");

            // Existing tenant_settings rows start at 0; because the column is non-nullable,
            // readers of it always get an integer.
            migrationBuilder.AddColumn<int>(
                name: "ChangeDueAutoDismissSeconds",
                table: "tenant_settings",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // The integer 4 is written into each existing tenant_settings row when the column is
            // created.
            migrationBuilder.AddColumn<int>(
                name: "ConfirmPrintJobsAbove",
                table: "tenant_settings",
                type: "integer",
                nullable: false,
                defaultValue: 4);

            // This and the other boolean columns added below all default to true, so existing
            // tenants have each of them set after upgrading until a row is changed.
            migrationBuilder.AddColumn<bool>(
                name: "ConfirmUnsentBeforePay",
                table: "tenant_settings",
                type: "boolean",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<bool>(
                name: "PrintKitchenVoidSlips",
                table: "tenant_settings",
                type: "boolean",
                nullable: false,
                defaultValue: true);

            // Stored as a string capped at 20 characters; existing rows receive "ask".
            migrationBuilder.AddColumn<string>(
                name: "ReopenHeldEntitiesPolicy",
                table: "tenant_settings",
                type: "character varying(20)",
                maxLength: 20,
                nullable: false,
                defaultValue: "ask");

            migrationBuilder.AddColumn<bool>(
                name: "ShowChangeDuePanel",
                table: "tenant_settings",
                type: "boolean",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<bool>(
                name: "ShowClosedTodayTab",
                table: "tenant_settings",
                type: "boolean",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<bool>(
                name: "ShowTillModuleJumps",
                table: "tenant_settings",
                type: "boolean",
                nullable: false,
                defaultValue: true);

            // Nullable with no default, so existing metadata rows hold NULL here; the three
            // Pending columns only get values when something later writes them.
            migrationBuilder.AddColumn<int>(
                name: "PendingBusinessDayCutoffMinutes",
                table: "_tenant_metadata",
                type: "integer",
                nullable: true);

            // A timestamp with time zone column mapped to DateTime; existing rows get NULL.
            migrationBuilder.AddColumn<DateTime>(
                name: "PendingBusinessDayFromUtc",
                table: "_tenant_metadata",
                type: "timestamp with time zone",
                nullable: true);

            // Holds up to 100 characters; existing rows get NULL.
            migrationBuilder.AddColumn<string>(
                name: "PendingBusinessTimeZoneId",
                table: "_tenant_metadata",
                type: "character varying(100)",
                maxLength: 100,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes the columns in the same order Up added them; no column depends on
            // another, so the order is not significant, but any values stored in them are lost.
            migrationBuilder.DropColumn(
                name: "RequiredEntitiesMode",
                table: "ticket_types");

            migrationBuilder.DropColumn(
                name: "ChangeDueAutoDismissSeconds",
                table: "tenant_settings");

            migrationBuilder.DropColumn(
                name: "ConfirmPrintJobsAbove",
                table: "tenant_settings");

            migrationBuilder.DropColumn(
                name: "ConfirmUnsentBeforePay",
                table: "tenant_settings");

            migrationBuilder.DropColumn(
                name: "PrintKitchenVoidSlips",
                table: "tenant_settings");

            migrationBuilder.DropColumn(
                name: "ReopenHeldEntitiesPolicy",
                table: "tenant_settings");

            migrationBuilder.DropColumn(
                name: "ShowChangeDuePanel",
                table: "tenant_settings");

            migrationBuilder.DropColumn(
                name: "ShowClosedTodayTab",
                table: "tenant_settings");

            migrationBuilder.DropColumn(
                name: "ShowTillModuleJumps",
                table: "tenant_settings");

            // Dropping these three returns _tenant_metadata to its earlier shape, discarding any
            // pending values written since Up ran.
            migrationBuilder.DropColumn(
                name: "PendingBusinessDayCutoffMinutes",
                table: "_tenant_metadata");

            migrationBuilder.DropColumn(
                name: "PendingBusinessDayFromUtc",
                table: "_tenant_metadata");

            migrationBuilder.DropColumn(
                name: "PendingBusinessTimeZoneId",
                table: "_tenant_metadata");
        }
    }
}
