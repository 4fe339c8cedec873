using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

/// <summary>
/// Boot-time repair for SQLite column drift. <c>EnsureCreatedAsync</c> creates a
/// missing table, but never alters one that already exists — so an additive
/// column on a pre-existing table is silently skipped and every touch of that
/// column then throws at the ADO layer.
///
/// We gate the repair on "column missing" and run a plain
/// <c>ALTER TABLE ... ADD COLUMN</c> for each registered column, keeping
/// the suite + first-run UX working across schema-drift commits.
/// </summary>
public static class SqliteSchemaUpgrader
{
    /// <summary>
    /// Each entry is (table, column, sqlite-type-affinity). The type lets us
    /// emit a dialect-correct ADD COLUMN for each missing column without
    /// having to reconstruct the EF model. Maintained by hand — only *new*
    /// columns on *existing* tables need to appear here, because
    /// EnsureCreated creates missing tables directly.
    /// </summary>
    private static readonly (string Table, string Column, string Type)[] ExpectedColumns =
    [
        ("kds_order_lines", "CustomizationsJson", "TEXT"),
        ("tenant_settings", "TelemetryOptIn", "INTEGER"),
        ("terminals", "AppVersion", "TEXT"),
        ("user_profiles", "StartupScreen", "TEXT"),
    ];

    /// <summary>
    /// Safe to run on every boot: each step is skipped or a no-op once the schema is already in the
    /// target shape.
    /// </summary>
    public static async Task UpgradeAsync(DbContext db, ILogger logger, CancellationToken ct = default)
    {
        var connection = db.Database.GetDbConnection();
        var openedHere = false;
        // Only a connection opened here is closed in finally; a caller's open connection stays
        // open for EF to keep using.
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(ct);
            openedHere = true;
        }
        try
        {
            // Each ALTER runs on its own with no transaction, so a failure partway leaves the
            // earlier columns added; the next boot skips those and retries the rest.
            foreach (var (table, column, type) in ExpectedColumns)
            {
                if (await ColumnExistsAsync(connection, table, column, ct)) continue;

                await using var alter = connection.CreateCommand();
                // quote the identifiers defensively — table names like kds_order_lines
                // are snake_case, but the test host could override model conventions.
                alter.CommandText = $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {type};";
                await alter.ExecuteNonQueryAsync(ct);
                logger.LogWarning(
                    "SqliteSchemaUpgrader: repaired schema drift — added missing column {Table}.{Column} ({Type})",
                    table, column, type);
            }

            // Brand-new installs get product_images from EnsureCreatedAsync already;
            // this branch exists for pre-existing tenant databases.
            await using var cmd = connection.CreateCommand();
            // Must be the same schema that EnsureCreatedAsync builds, since IF NOT EXISTS never
            // reconciles a table that is already present.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS ""product_images"" (
  ""ProductId"" TEXT NOT NULL CONSTRAINT ""PK_product_images"" PRIMARY KEY,
  ""TenantId"" TEXT NOT NULL,
  ""ContentType"" TEXT NOT NULL,
  ""Data"" BLOB NOT NULL,
  ""Version"" INTEGER NOT NULL,
  ""UpdatedAt"" TEXT NOT NULL,
  CONSTRAINT ""FK_product_images_products_ProductId"" FOREIGN KEY (""ProductId"") REFERENCES ""products"" (""Id"") ON DELETE CASCADE
);";
            await cmd.ExecuteNonQueryAsync(ct);

            await using var index = connection.CreateCommand();
            index.CommandText = @"
CREATE INDEX IF NOT EXISTS ""IX_product_images_TenantId""
    ON ""product_images"" (""TenantId"");";
            await index.ExecuteNonQueryAsync(ct);

            // Shifts: pre-existing test DBs may still carry the legacy
            // branch-scoped unique index. EnsureCreatedAsync never drops extra
            // indexes on existing tables, so drop it unconditionally here and
            // create the drawer-scoped one.
            await using var dropOldIndex = connection.CreateCommand();
            // Runs before the drawer index is created, so a database never carries both uniqueness
            // rules at once.
            dropOldIndex.CommandText = "DROP INDEX IF EXISTS \"UX_shifts_one_open_per_branch\";";
            await dropOldIndex.ExecuteNonQueryAsync(ct);

            await using var drawerIndex = connection.CreateCommand();
            // The partial index allows at most one Open shift per tenant, branch and drawer key;
            // creating it fails if existing data already holds duplicates.
            drawerIndex.CommandText = @"
CREATE UNIQUE INDEX IF NOT EXISTS ""UX_shifts_one_open_per_drawer""
    ON ""shifts"" (""TenantId"", ""BranchId"", ""DrawerTerminalKey"")
    WHERE ""Status"" = 'Open';";
            await drawerIndex.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            if (openedHere)
            {
                await connection.CloseAsync();
            }
        }
    }

    private static async Task<bool> ColumnExistsAsync(
        System.Data.Common.DbConnection connection,
        string table,
        string column,
        CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info(\"{table}\");";
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Column 1 of table_info is the column name; SQLite identifiers are case-insensitive,
            // hence the ignore-case compare.
            var name = reader.GetString(1);
            if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
