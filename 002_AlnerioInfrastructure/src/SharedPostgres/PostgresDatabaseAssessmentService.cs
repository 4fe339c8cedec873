/*
 * Probes a PostgreSQL server read-only and turns what it finds into a DatabaseConnectionTestResult
 * whose Overall tells setup what it may do next. AssessAsync validates the TLS settings, opens one
 * runtime connection and then fills the result step by step: reachability and login, server
 * version, schema and manifest, tenant rows, advisory locks and runtime privileges. An optional
 * second connection checks the migrator credentials. DeriveOverall makes the final decision from
 * the gathered facts and the request's intent. The small scalar helpers run each query on the open
 * connection and shape its single value.
 */
using System.Data.Common;
using Alnerio.Application.Database;
using Alnerio.Domain.SharedDatabase;
using Npgsql;

namespace Alnerio.Infrastructure.SharedPostgres;

/// <summary>
/// Non-mutating actual shared-database probe for Operations setup and repair
/// (NEXUS section 6.3). It performs only connections, SELECT-only catalog reads
/// and pg_try_advisory_lock/pg_advisory_unlock probes -- never CREATE/ALTER/INSERT/
/// migrate.
///
/// Policy (explicit, not inferred):
///  - a DB whose manifest belongs to a DIFFERENT tenant than expected is rejected
///    for any intent (fail closed);
///  - an initialized DB with an incompatible schema fails closed;
///  - an initialized, Ready, exactly compatible DB is Ready;
///  - an uninitialized DB can be initialized when Init Shared is intended;
///  - an initialized Ready DB can be joined when Join Shared is intended;
///  - partial/broken/incomplete-tenant/pending states fail closed.
/// </summary>
public sealed class PostgresDatabaseAssessmentService : IDatabaseAssessmentService
{
    /// <summary>
    /// Each stage copies the result with `with`, and any failed stage returns at once, so later
    /// checks stay at their initial values.
    /// </summary>
    public async Task<DatabaseConnectionTestResult> AssessAsync(
        DatabaseConnectionTestRequest request, CancellationToken ct = default)
    {
        // Starting from Required means that every early return fails closed unless Overall is
        // later set to something else.
        var res = DatabaseConnectionTestResult.AllUnknown(DatabaseAssessmentOverall.Required);
        var mode = SharedPostgresTls.ParseMode(request.SslMode);
        string? safeThumbprint; try { safeThumbprint = SharedPostgresTls.NormalizeThumbprint(request.RootCertificateThumbprint); }
        catch (FormatException) { safeThumbprint = null; mode = null; }
        // A mode is null either because parsing failed or because the thumbprint threw a
        // FormatException above, so both cases are reported as TLS_SETTINGS_INVALID.
        if (mode is null || !SharedPostgresTls.IsValidCombination(mode.Value, safeThumbprint))
            return res with
            {
                Reachable = new(CheckStatus.Fail, "TLS_SETTINGS_INVALID"),
                Overall = DatabaseAssessmentOverall.Required
            };
        // The connection string re-parses the TLS settings on its own, but only after the check
        // above has passed.
        var cs = BuildConnectionString(request, request.RuntimeUsername, request.RuntimePassword);

        // Declared outside the try so that the TLS handler and the finally block further down can
        // dispose it.
        NpgsqlConnection? opened = null;
        try
        {
            opened = SharedPostgresTls.CreateCandidateConnection(cs, safeThumbprint);
            await opened.OpenAsync(ct);
            res = res with
            {
                Reachable = new(CheckStatus.Ok, "REACHABLE"),
                Authentication = new(CheckStatus.Ok, "AUTH_OK"),
                ExpectedDatabase = new(CheckStatus.Ok, true, "DATABASE_PRESENT")
            };
        }
        catch (PostgresException p) when (p.SqlState is "28P01" or "28000")
        {
            // SQLSTATE 28P01 and 28000 are password and authorization failures, so the server
            // counts as reachable.
            return res with
            {
                Reachable = new(CheckStatus.Ok, "REACHABLE"),
                Authentication = new(CheckStatus.Fail, "AUTH_FAILED"),
                Overall = DatabaseAssessmentOverall.Required
            };
        }
        catch (PostgresException p) when (p.SqlState == "3D000")
        {
            // SQLSTATE 3D000 means the named database does not exist, which also proves that the
            // login succeeded.
            return res with
            {
                Reachable = new(CheckStatus.Ok, "REACHABLE"),
                Authentication = new(CheckStatus.Ok, "AUTH_OK"),
                ExpectedDatabase = new(CheckStatus.Fail, false, "DATABASE_MISSING"),
                Overall = DatabaseAssessmentOverall.Required
            };
        }
        catch (Exception tls) when (SharedPostgresTls.IsTlsFailure(tls))
        {
            // A TLS failure thrown from OpenAsync is classified precisely --
            // never as a generic unreachable host. Close the partial connection.
            if (opened is not null) await opened.DisposeAsync();
            return res with
            {
                Reachable = new(CheckStatus.Fail, "TLS_FAILED"),
                Overall = DatabaseAssessmentOverall.Required
            };
        }
        catch
        {
            // TCP / DNS / timeout / Npgsql before the server connected.
            return res with
            {
                Reachable = new(CheckStatus.Fail, "UNREACHABLE"),
                Overall = DatabaseAssessmentOverall.Required
            };
        }

        // Every catch above returns, so at this point the connection is open and not null.
        NpgsqlConnection c = opened;
        try
        {
            // server_version_num encodes alnerio times 10000, so 160004 divides to 16; only majors
            // 15 through 18 pass, anything else stops the assessment here.
            var alnerio = (await ScalarIntAsync(c, "SELECT current_setting('server_version_num')::int", ct)) / 10000;
            // For example, 140009 gives 14, which fails, and 180001 gives 18, which passes.
            var verOk = alnerio >= 15 && alnerio <= 18;
            res = res with
            {
                ServerVersion = new(verOk ? CheckStatus.Ok : CheckStatus.Fail, alnerio, verOk,
                    verOk ? "VERSION_SUPPORTED" : "VERSION_UNSUPPORTED")
            };
            if (!verOk) return res with { Overall = DatabaseAssessmentOverall.Required };

            // the provenance tables together with the manifest distinguish an
            // initialized shared DB from a generic/dedicated one.
            var catalogHistory = await TableExistsAsync(c, "__EFMigrationsHistory_Catalog", ct);
            var tenantHistory = await TableExistsAsync(c, "__EFMigrationsHistory_Tenant", ct);
            var manifestPresent = await TableExistsAsync(c, "shared_installation_manifest", ct);
            // All three tables must exist; a database with only the migration histories counts as
            // uninitialized.
            var initialized = catalogHistory & tenantHistory & manifestPresent;

            // With no manifest table, Absent supplies a null tenant, the state Uninitialized and
            // zero versions.
            var m = manifestPresent ? await ReadManifestAsync(c, ct) : ManifestRow.Absent;
            var manifestTenantId = m.TenantId;
            var state = m.State;
            // Compatibility is compared only for an initialized database; otherwise it stays null.
            var compatibility = initialized
                ? SharedInstallationManifest.Compare(m.SchemaVersion, m.MinimumAppCompatVersion, 12, 25)
                : (SharedCompatibility?)null;

            res = res with
            {
                Schema = new(initialized ? CheckStatus.Ok : CheckStatus.Fail, initialized,
                    catalogHistory ? "present" : null, tenantHistory ? "present" : null, compatibility.ToString(),
                    initialized ? "SCHEMA_READY" : "SCHEMA_UNINITIALIZED")
            };

            // linked tenant identity / completeness (catalog row + metadata row).
            var catalogMatches = false; var metaPresent = false;
            // The tenant rows are checked only when the manifest names a tenant, so catalogMatches
            // and metaPresent stay false otherwise.
            if (manifestTenantId is { } t)
            {
                // This passes only if the tenants table holds exactly one row and that row has the
                // manifest's id.
                catalogMatches = (await ScalarIntAsync(c, "SELECT count(*) FROM tenants", ct)) == 1
                    && await ScalarBoolAsync(c, $"SELECT exists(SELECT 1 FROM tenants WHERE \"Id\" = '{t}')", ct);
                metaPresent = (await ScalarIntAsync(c, $"SELECT count(*) FROM _tenant_metadata WHERE \"TenantId\" = '{t}'", ct)) == 1;
            }
            // A null expected id accepts any manifest tenant, including none.
            var matchesExpected = request.ExpectedTenantId is null || request.ExpectedTenantId == manifestTenantId;
            res = res with
            {
                Tenant = new(manifestTenantId is null ? CheckStatus.Unknown
                    : (catalogMatches & metaPresent & matchesExpected ? CheckStatus.Ok : CheckStatus.Fail),
                    manifestTenantId, matchesExpected, catalogMatches, metaPresent,
                    manifestTenantId is null ? "NO_TENANT" : matchesExpected ? "TENANT_OK" : "TENANT_MISMATCH")
            };

            // advisory probes -- a lock taken by the probe is released at once.
            var initFree = await TryAdvisoryProbeAsync(c, 5422706996263405908L, ct);
            // Each probe returns true when the lock was free; the result stores the negation,
            // meaning that another session holds it.
            var ownFree = await TryAdvisoryProbeAsync(c, 5422706996313145683L, ct);
            res = res with
            {
                Initialization = new(CheckStatus.Ok, state, !initFree, "INIT_STATE"),
                Ownership = new(CheckStatus.Ok, !ownFree, false, "OWNERSHIP")
            };

            // A runtime role with CREATE on public marks RuntimeRole as Fail, but Overall below
            // does not depend on it.
            var runtimeDdl = await ScalarBoolAsync(c, "SELECT has_schema_privilege(current_user, 'public', 'CREATE')", ct);
            res = res with
            {
                RuntimeRole = new(runtimeDdl ? CheckStatus.Fail : CheckStatus.Ok, true, true, runtimeDdl,
                    runtimeDdl ? "RUNTIME_HAS_DDL" : "RUNTIME_LEAST_PRIVILEGE")
            };

            // Without both migrator credentials, MigratorRole keeps the value that AllUnknown gave
            // it.
            if (!string.IsNullOrEmpty(request.MigratorUsername) && !string.IsNullOrEmpty(request.MigratorPassword))
            {
                // Uses a second, separate connection; any error there counts as no DDL right.
                var pg = await CanMigrateAsync(request, ct);
                res = res with
                {
                    MigratorRole = new(pg ? CheckStatus.Ok : CheckStatus.Fail, pg, pg ? "MIGRATOR_OK" : "MIGRATOR_NO_DDL")
                };
            }

            // An initialized database whose tenant rows are incomplete or missing is Required
            // before intent is considered, e.g. a manifest table with no rows gives a null tenant
            // and catalogMatches false.
            var overall = initialized && !(catalogMatches && metaPresent)
                ? DatabaseAssessmentOverall.Required
                : DeriveOverall(request, initialized, state, matchesExpected, manifestTenantId, compatibility);
            return res with { Overall = overall };
        }
        finally
        {
            // Runs on every path after a successful open, including the version early return.
            if (opened is not null) await opened.DisposeAsync();
        }
    }

    /// <summary>
    /// The order matters: identity mismatch, then server upgrade, then Ready, and only then the
    /// intent.
    /// </summary>
    private static DatabaseAssessmentOverall DeriveOverall(
        DatabaseConnectionTestRequest request, bool initialized, string state, bool matchesExpected,
        Guid? manifestTenantId, SharedCompatibility? compatibility)
    {
        // wrong / mismatched identity fails closed for every intent
        if (manifestTenantId is not null && !matchesExpected) return DatabaseAssessmentOverall.Required;
        // An initialized database with an incompatible schema fails closed even when the intent
        // would allow setup.
        if (initialized && compatibility == SharedCompatibility.ServerUpgradeRequired) return DatabaseAssessmentOverall.Required;
        // Ready wins regardless of intent, e.g. JoinShared on a Ready, Compatible database gives
        // Ready, not CanJoin.
        if (initialized && state == "Ready" && compatibility == SharedCompatibility.Compatible) return DatabaseAssessmentOverall.Ready;
        // Example: no history tables, no manifest and intent InitShared give a null tenant and
        // null compatibility, so the result is CanInitialize.
        return request.Intent switch
        {
            DatabaseSetupIntent.InitShared when !initialized => DatabaseAssessmentOverall.CanInitialize,
            DatabaseSetupIntent.JoinShared when initialized && state == "Ready" => DatabaseAssessmentOverall.CanJoin,
            _ => DatabaseAssessmentOverall.Required   // incomplete / pending / broken-state -> fail closed
        };
    }

    /// <summary>
    /// Normalizes the thumbprint the same way AssessAsync does, but turns a malformed value into
    /// null.
    /// </summary>
    private static string? SafeThumbprint(string? value)
    {
        try { return SharedPostgresTls.NormalizeThumbprint(value); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Timeout and CommandTimeout are in seconds; with pooling off, disposing a connection ends its
    /// server session.
    /// </summary>
    private static string BuildConnectionString(DatabaseConnectionTestRequest r, string user, string password)
        => new NpgsqlConnectionStringBuilder
        {
            Host = r.Host,
            Port = r.Port,
            Database = r.Database,
            Username = user,
            Password = password,
            SslMode = SharedPostgresTls.EffectiveMode(SharedPostgresTls.ParseMode(r.SslMode).GetValueOrDefault(SslMode.Prefer), SafeThumbprint(r.RootCertificateThumbprint)),
            Timeout = 5,
            CommandTimeout = 10,
            IncludeErrorDetail = false,
            Pooling = false,
            ApplicationName = "AlnerioServer/assessment"
        }.ConnectionString;

    /// <summary>
    /// Opens its own connection with the migrator credentials and reports whether that role may
    /// create objects in public.
    /// </summary>
    private static async Task<bool> CanMigrateAsync(DatabaseConnectionTestRequest r, CancellationToken ct)
    {
        try
        {
            var connection = SharedPostgresTls.CreateCandidateConnection(
                BuildConnectionString(r, r.MigratorUsername!, r.MigratorPassword!), SafeThumbprint(r.RootCertificateThumbprint));
            try
            {
                await connection.OpenAsync(ct);
                // Reuses the privilege query from the runtime check, but evaluated for the
                // migrator user.
                return await ScalarBoolAsync(connection, "SELECT has_schema_privilege(current_user, 'public', 'CREATE')", ct);
            }
            finally { await connection.DisposeAsync(); }
        }
        catch { return false; }
    }

    /// <summary>
    /// to_regclass yields NULL instead of raising for a missing relation; the quoted name is
    /// matched exactly, case included, and only in schema public.
    /// </summary>
    private static async Task<bool> TableExistsAsync(NpgsqlConnection c, string table, CancellationToken ct)
        => await ScalarBoolAsync(c, $"SELECT to_regclass('public.\"{table}\"') IS NOT NULL", ct);

    private sealed record ManifestRow(Guid? TenantId, string State, int SchemaVersion, int MinimumAppCompatVersion)
    {
        /// <summary>
        /// The shared fallback used when there is no manifest table or the table has no rows.
        /// </summary>
        public static readonly ManifestRow Absent = new(null, "Uninitialized", 0, 0);
    }

    /// <summary>
    /// Reads the four manifest columns positionally in the order of the SELECT list.
    /// </summary>
    private static async Task<ManifestRow> ReadManifestAsync(NpgsqlConnection c, CancellationToken ct)
    {
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT \"TenantId\", \"InitializationState\", \"SchemaVersion\", \"MinimumAppCompatVersion\" FROM shared_installation_manifest LIMIT 1";
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // An empty manifest table behaves like a missing one.
        if (!await r.ReadAsync(ct)) return ManifestRow.Absent;
        // Only the first row is read; a null TenantId column is read as no tenant.
        return new ManifestRow(r.IsDBNull(0) ? (Guid?)null : r.GetGuid(0), r.GetString(1), r.GetInt32(2), r.GetInt32(3));
    }

    /// <summary>
    /// Returns true when the lock was free at probe time.
    /// </summary>
    private static async Task<bool> TryAdvisoryProbeAsync(NpgsqlConnection c, long key, CancellationToken ct)
    {
        var acquired = await ScalarBoolAsync(c, $"SELECT pg_try_advisory_lock({key})", ct);
        // Unlocks only what the probe itself took, so a lock held by another session is never
        // touched.
        if (acquired) await ScalarBoolAsync(c, $"SELECT pg_advisory_unlock({key})", ct);
        return acquired;
    }

    /// <summary>
    /// Runs a query that returns one value and converts it to int, e.g. a count(*) bigint or the
    /// version number.
    /// </summary>
    private static async Task<int> ScalarIntAsync(NpgsqlConnection c, string sql, CancellationToken ct)
    {
        await using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        var o = await cmd.ExecuteScalarAsync(ct);
        // Convert.ToInt32 narrows bigint results and turns a null reference into 0.
        return Convert.ToInt32(o);
    }

    /// <summary>
    /// Runs a single-value query and reads its result as a bool.
    /// </summary>
    private static async Task<bool> ScalarBoolAsync(NpgsqlConnection c, string sql, CancellationToken ct)
    {
        await using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        var o = await cmd.ExecuteScalarAsync(ct);
        // Anything other than a boolean true, DBNull included, reads as false.
        return o is bool b && b;
    }
}
