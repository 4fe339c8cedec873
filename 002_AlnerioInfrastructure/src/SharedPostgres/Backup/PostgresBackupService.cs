/*
 * Creates PostgreSQL backup sets on disk and restores from them. Each set is one directory holding
 * alnerio.dump and manifest.json, shared by both services. On creation the dump is fetched through
 * IPgBackupTool, hashed in memory, written, read back to set the Verified flag, and the manifest
 * is written last. ApplyRetention then prunes older set directories. Restore never trusts the
 * stored flag; it recomputes the dump's SHA-256 and compares it with the manifest before passing
 * the bytes to the tool.
 */
using System.Text.Json;

namespace Alnerio.Infrastructure.SharedPostgres.Backup;

/// <summary>
/// Serialized as manifest.json beside alnerio.dump. A set can be listed and restored only once this
/// file exists.
/// </summary>
public sealed record PostgresBackupManifest
{
    /// <summary>
    /// The initializer keeps the value 1 when an older manifest lacks this property during
    /// deserialization.
    /// </summary>
    public int FormatVersion { get; init; } = 1;
    public required Guid BackupSetId { get; init; }
    public required Guid InstallationId { get; init; }
    public required Guid TenantId { get; init; }
    public required int SchemaVersion { get; init; }
    public string? ServerVersion { get; init; }
    public string? PgDumpVersion { get; init; }
    public string? AppVersion { get; init; }
    public required string StartedAtUtc { get; init; }
    public required string CompletedAtUtc { get; init; }
    public required long DumpSizeBytes { get; init; }
    public required string DumpSha256 { get; init; }
    public string? InitializationState { get; init; }
    public bool Verified { get; init; }
}

/// <summary>
/// Caller-supplied metadata that CreateAsync copies unchanged into the manifest.
/// </summary>
public sealed record BackupContext(
    Guid InstallationId,
    Guid TenantId,
    int SchemaVersion,
    string? InitializationState,
    string? ServerVersion,
    string? AppVersion);

public sealed class PostgresBackupService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IPgBackupTool _tool;
    private readonly Func<DateTime> _clock;

    public PostgresBackupService(IPgBackupTool tool, Func<DateTime> clock)
    {
        _tool = tool;
        _clock = clock;
    }

    public async Task<PostgresBackupManifest> CreateAsync(
        PgConnectionInfo connection, string backupRoot, BackupContext context,
        CancellationToken ct = default)
    {
        // The clock is read twice, here before the dump and again when building the manifest,
        // giving the start and completion stamps in round-trip "O" format.
        var started = _clock();
        var dump = await _tool.DumpAsync(connection, ct);
        // The hash comes from the in-memory bytes, before any disk write, so the later read-back
        // comparison can show whether the file on disk differs.
        var sha = Sha256Hex(dump);
        // A failure to read the pg_dump version leaves the field null rather than failing the
        // whole backup.
        var pgDumpVersion = await TryGetVersionAsync(ct);

        var setId = Guid.NewGuid();
        // The "N" format gives a 32-hex-digit directory name with no hyphens, the same string
        // SharedPgBackupService reports as the backup id.
        var setDir = Path.Combine(backupRoot, setId.ToString("N"));
        Directory.CreateDirectory(setDir);
        var dumpPath = Path.Combine(setDir, "alnerio.dump");
        await File.WriteAllBytesAsync(dumpPath, dump, ct);

        var written = await File.ReadAllBytesAsync(dumpPath, ct);
        // A mismatch does not throw; the set is still written, with Verified set to false in its
        // manifest.
        var verified = Sha256Hex(written) == sha;

        var manifest = new PostgresBackupManifest
        {
            BackupSetId = setId,
            InstallationId = context.InstallationId,
            TenantId = context.TenantId,
            SchemaVersion = context.SchemaVersion,
            ServerVersion = context.ServerVersion,
            PgDumpVersion = pgDumpVersion,
            AppVersion = context.AppVersion,
            StartedAtUtc = started.ToString("O"),
            CompletedAtUtc = _clock().ToString("O"),
            DumpSizeBytes = dump.Length,
            DumpSha256 = sha,
            InitializationState = context.InitializationState,
            Verified = verified,
        };
        // The manifest is written after the dump, so a directory without manifest.json is a set
        // that stopped partway and is ignored when listing.
        await File.WriteAllTextAsync(Path.Combine(setDir, "manifest.json"),
            JsonSerializer.Serialize(manifest, JsonOptions), ct);
        return manifest;
    }

    public void ApplyRetention(string backupRoot, int keep)
    {
        if (!Directory.Exists(backupRoot)) return;
        // All subdirectories of the root count as sets, newest creation time first, whether or not
        // they hold a manifest. With 5 sets and keep 3, the two oldest are deleted. A keep of 0 or
        // less deletes every set, including one just created.
        var sets = Directory.GetDirectories(backupRoot)
            .OrderByDescending(Directory.GetCreationTimeUtc)
            .ToList();
        foreach (var stale in sets.Skip(keep))
        {
            try { Directory.Delete(stale, recursive: true); }
            catch { /* best effort pruning — never fail the backup */ }
        }
    }

    /// <summary>
    /// Produces 64 lowercase hex characters; VerifyAsync computes the same format, so both must
    /// change together.
    /// </summary>
    private static string Sha256Hex(byte[] bytes)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

    private async Task<string?> TryGetVersionAsync(CancellationToken ct)
    {
        try { return await _tool.GetDumpVersionAsync(ct); }
        catch { return null; }
    }
}

public sealed class PostgresRestoreService
{
    private readonly IPgBackupTool _tool;

    public PostgresRestoreService(IPgBackupTool tool) => _tool = tool;

    /// <summary>
    /// A missing file, unreadable JSON or a manifest lacking a required property all return null,
    /// so callers cannot tell these cases apart.
    /// </summary>
    public async Task<PostgresBackupManifest?> ReadManifestAsync(string backupSetDir, CancellationToken ct = default)
    {
        var path = Path.Combine(backupSetDir, "manifest.json");
        if (!File.Exists(path)) return null;
        try
        {
            var json = await File.ReadAllTextAsync(path, ct);
            return JsonSerializer.Deserialize<PostgresBackupManifest>(json);
        }
        catch { return null; }
    }

    /// <summary>True when the dump exists and matches the recorded checksum.</summary>
    public async Task<bool> VerifyAsync(string backupSetDir, CancellationToken ct = default)
    {
        // The stored Verified flag is ignored; only a fresh hash of the dump counts.
        var manifest = await ReadManifestAsync(backupSetDir, ct);
        var dumpPath = Path.Combine(backupSetDir, "alnerio.dump");
        if (manifest is null || !File.Exists(dumpPath)) return false;
        var bytes = await File.ReadAllBytesAsync(dumpPath, ct);
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        return sha == manifest.DumpSha256;
    }

    public async Task RestoreAsync(PgConnectionInfo connection, string backupSetDir, string targetDatabase,
        CancellationToken ct = default)
    {
        // Any verification failure, including a missing manifest, stops the restore before the
        // tool is called.
        if (!await VerifyAsync(backupSetDir, ct))
            throw new InvalidOperationException("Backup verification failed (checksum mismatch or missing files); refusing to restore.");
        var dump = await File.ReadAllBytesAsync(Path.Combine(backupSetDir, "alnerio.dump"), ct);
        await _tool.RestoreAsync(connection, dump, targetDatabase, ct);
    }
}
