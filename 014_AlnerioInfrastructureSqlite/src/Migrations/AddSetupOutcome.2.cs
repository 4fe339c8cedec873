/*
 * Extends the SetupStatuses table with seven pairs of nullable columns, one pair per setup step
 * such as MySql, Sqlite, Logs or Metrics, where each pair is a DateTime timestamp stored as TEXT
 * and a bool flag stored as INTEGER. Up adds all fourteen columns and Down drops exactly the same
 * fourteen, so rolling back returns the table to its earlier shape. The DbContext and Migration
 * attributes bind the class to SqliteDbContext and give it the ID that EF Core uses to order and
 * record applied migrations.
 */
using System;
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations;

/// <inheritdoc />
[DbContext(typeof(SqliteDbContext))]
[Migration("20261109000346_AddSetupOutcome")]
public partial class AddSetupOutcome : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable with no default value, so every existing SetupStatuses row gets NULL here
        // rather than a made-up timestamp, and old rows keep NULL until the application writes a
        // value. The SQLite provider stores DateTime as TEXT.
        migrationBuilder.AddColumn<DateTime>(
            name: "BennyDashboardBootstrappedAt",
            table: "SetupStatuses",
            type: "TEXT",
            nullable: true);

        // The Reused flag is a nullable bool kept in an INTEGER column: 1 for true, 0 for false,
        // and NULL for rows written before this migration, so those three states can be told
        // apart.
        migrationBuilder.AddColumn<bool>(
            name: "BennyDashboardReused",
            table: "SetupStatuses",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "BlueskyBootstrappedAt",
            table: "SetupStatuses",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<bool>(
            name: "BlueskyReused",
            table: "SetupStatuses",
            type: "INTEGER",
            nullable: true);

        // The data-directory pair uses ConfiguredAt instead of BootstrappedAt, and the Logs and
        // Metrics pairs use CleanedAt, but each timestamp still pairs with its own Reused flag.
        migrationBuilder.AddColumn<DateTime>(
            name: "DataDirectoryConfiguredAt",
            table: "SetupStatuses",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<bool>(
            name: "DataDirectoryReused",
            table: "SetupStatuses",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "LogsCleanedAt",
            table: "SetupStatuses",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<bool>(
            name: "LogsReused",
            table: "SetupStatuses",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "MetricsCleanedAt",
            table: "SetupStatuses",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<bool>(
            name: "MetricsReused",
            table: "SetupStatuses",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "MySqlBootstrappedAt",
            table: "SetupStatuses",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<bool>(
            name: "MySqlReused",
            table: "SetupStatuses",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "SqliteBootstrappedAt",
            table: "SetupStatuses",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<bool>(
            name: "SqliteReused",
            table: "SetupStatuses",
            type: "INTEGER",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down mirrors Up column for column. Any values written into these columns are lost when
        // they are dropped, and a column added to Up needs a matching drop here.
        migrationBuilder.DropColumn(
            name: "BennyDashboardBootstrappedAt",
            table: "SetupStatuses");

        migrationBuilder.DropColumn(
            name: "BennyDashboardReused",
            table: "SetupStatuses");

        migrationBuilder.DropColumn(
            name: "BlueskyBootstrappedAt",
            table: "SetupStatuses");

        migrationBuilder.DropColumn(
            name: "BlueskyReused",
            table: "SetupStatuses");

        migrationBuilder.DropColumn(
            name: "DataDirectoryConfiguredAt",
            table: "SetupStatuses");

        migrationBuilder.DropColumn(
            name: "DataDirectoryReused",
            table: "SetupStatuses");

        migrationBuilder.DropColumn(
            name: "LogsCleanedAt",
            table: "SetupStatuses");

        migrationBuilder.DropColumn(
            name: "LogsReused",
            table: "SetupStatuses");

        migrationBuilder.DropColumn(
            name: "MetricsCleanedAt",
            table: "SetupStatuses");

        migrationBuilder.DropColumn(
            name: "MetricsReused",
            table: "SetupStatuses");

        migrationBuilder.DropColumn(
            name: "MySqlBootstrappedAt",
            table: "SetupStatuses");

        migrationBuilder.DropColumn(
            name: "MySqlReused",
            table: "SetupStatuses");

        migrationBuilder.DropColumn(
            name: "SqliteBootstrappedAt",
            table: "SetupStatuses");

        // This is the last drop, and after it SetupStatuses has none of the columns that Up added.
        migrationBuilder.DropColumn(
            name: "SqliteReused",
            table: "SetupStatuses");
    }
}
