/*
 * Adds twelve columns across three tables and removes them again on rollback, as an Entity
 * Framework Core migration tied to SqliteDbContext by its attributes. Up adds one text column to
 * ticket_types, eight non-null columns to tenant_settings and three nullable columns to
 * _tenant_metadata, and Down drops exactly the same twelve columns. Each non-null column carries a
 * default, so rows already in the table receive a value when the column is added, while the
 * nullable ones leave existing rows at NULL. The id in the Migration attribute fixes its place in
 * the ordered migration history.
 */
#nullable disable

using System;
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Alnerio.Infrastructure.Sqlite.Migrations;

/// <inheritdoc />
[DbContext(typeof(SqliteDbContext))]
[Migration("20261019120317_AddShopBehaviourSettings")]
public partial class AddShopBehaviourSettings : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing ticket types get the text "Confirm"; maxLength 20 is kept in the model, though
        // a SQLite TEXT column does not enforce a length itself.
        migrationBuilder.AddColumn<string>(
            name: "RequiredEntitiesMode",
            table: "ticket_types",
            type: "TEXT",
            maxLength: 20,
            nullable: false,
            defaultValue: "Confirm");

        // The default of 0 fills every existing tenant_settings row with zero.
        migrationBuilder.AddColumn<int>(
            name: "ChangeDueAutoDismissSeconds",
            table: "tenant_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        // Existing rows start with the value 4 instead of zero.
        migrationBuilder.AddColumn<int>(
            name: "ConfirmPrintJobsAbove",
            table: "tenant_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: 4);

        // SQLite has no boolean type, so bool columns are stored as INTEGER and the default true
        // is written as 1 into each existing row; the later bool columns follow the same mapping.
        migrationBuilder.AddColumn<bool>(
            name: "ConfirmUnsentBeforePay",
            table: "tenant_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: true);

        migrationBuilder.AddColumn<bool>(
            name: "PrintKitchenVoidSlips",
            table: "tenant_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: true);

        // Existing rows get the lower-case text "ask", whose capitalisation differs from the
        // "Confirm" default on ticket_types.
        migrationBuilder.AddColumn<string>(
            name: "ReopenHeldEntitiesPolicy",
            table: "tenant_settings",
            type: "TEXT",
            maxLength: 20,
            nullable: false,
            defaultValue: "ask");

        migrationBuilder.AddColumn<bool>(
            name: "ShowChangeDuePanel",
            table: "tenant_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: true);

        migrationBuilder.AddColumn<bool>(
            name: "ShowClosedTodayTab",
            table: "tenant_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: true);

        migrationBuilder.AddColumn<bool>(
            name: "ShowTillModuleJumps",
            table: "tenant_settings",
            type: "INTEGER",
            nullable: false,
            defaultValue: true);

        // The three _tenant_metadata columns are nullable and have no default, so every existing
        // row holds NULL in them until a value is written.
        migrationBuilder.AddColumn<int>(
            name: "PendingBusinessDayCutoffMinutes",
            table: "_tenant_metadata",
            type: "INTEGER",
            nullable: true);

        // The SQLite provider maps DateTime to TEXT, so this value is stored as a string.
        migrationBuilder.AddColumn<DateTime>(
            name: "PendingBusinessDayFromUtc",
            table: "_tenant_metadata",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "PendingBusinessTimeZoneId",
            table: "_tenant_metadata",
            type: "TEXT",
            maxLength: 100,
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down reverses Up by dropping the same twelve columns, which discards any values stored
        // in them.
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

        // Dropping the metadata columns also removes any values already written to them.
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
