/*
 * Keeps the desktop database choice in a config directory. A plain marker file, database.mode,
 * records whether Local or Shared mode was committed. A protector-encrypted envelope,
 * database.enc, holds the Shared settings. Read consults the marker first and opens the envelope
 * only for Shared mode. If the envelope fails, Read reports whether the .lkg copy would decrypt.
 * CommitShared writes the envelope through the atomic writer and only then rewrites the marker, so
 * the marker never claims Shared before a valid envelope exists.
 */
using Alnerio.Application.Database;

namespace Alnerio.Infrastructure.Sqlite.DatabaseConfig;

public sealed class WindowsDatabaseConfigStore : IDesktopDatabaseConfigStore
{
    private readonly string _configDir;
    private readonly IDatabaseConfigProtector _protector;
    private readonly Func<DateTime> _clock;
    private readonly AtomicDatabaseConfigWriter _writer = new();

    public WindowsDatabaseConfigStore(
        string configDir,
        IDatabaseConfigProtector protector,
        Func<DateTime>? clock = null)
    {
        _configDir = configDir;
        _protector = protector;
        // The clock only supplies the timestamp passed to the codec when encrypting, and it
        // defaults to UTC now.
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    private string EncPath => Path.Combine(_configDir, "database.enc");
    private string LkgPath => EncPath + ".lkg";
    private string ModePath => Path.Combine(_configDir, "database.mode");

    public DesktopDatabaseConfigReadResult Read()
    {
        // A missing, unreadable or unrecognised marker all count as never committed, so callers
        // treat the installation as unconfigured.
        var commitState = ReadCommitMarker();

        if (commitState == DesktopDatabaseCommitState.NeverCommitted)
            return DesktopDatabaseConfigReadResult.NeverCommitted;

        // Local mode needs no envelope, and any database.enc left on disk is not read.
        if (commitState == DesktopDatabaseCommitState.LocalCommitted)
        {
            return new DesktopDatabaseConfigReadResult
            {
                CommitState = commitState,
                Outcome = DesktopDatabaseConfigOutcome.Valid,
                PayloadMode = DesktopDatabaseMode.Local
            };
        }

        // Shared mode — read the encrypted envelope
        var (outcome, payload) = TryReadEnvelope(EncPath);

        // The .lkg file is only probed to set RecoveryAvailable. Its payload is not returned, and
        // the primary file's outcome is reported.
        if (outcome != DesktopDatabaseConfigOutcome.Valid || payload is null)
        {
            var lkgResult = TryReadEnvelope(LkgPath);
            var recoveryAvailable = lkgResult.Outcome == DesktopDatabaseConfigOutcome.Valid;

            return new DesktopDatabaseConfigReadResult
            {
                CommitState = commitState,
                Outcome = outcome,
                RecoveryAvailable = recoveryAvailable
            };
        }

        return new DesktopDatabaseConfigReadResult
        {
            CommitState = commitState,
            Outcome = DesktopDatabaseConfigOutcome.Valid,
            PayloadMode = payload.Mode,
            HasRuntimeCredentials = payload.Database.HasRuntimeCredentials,
            HasMigratorCredentials = payload.Database.HasMigratorCredentials
        };
    }

    public DatabaseConfigPayload? TryReadPayload()
    {
        // Missing, corrupt or undecryptable envelopes all give null here.
        return TryReadEnvelope(EncPath).Payload;
    }

    public DatabaseConfigCommitResult CommitShared(DatabaseConfigPayload payload)
    {
        // This check runs first, so nothing touches disk on a platform where the protector cannot
        // encrypt.
        if (!_protector.IsSupported)
            return DatabaseConfigCommitResult.UnsupportedPlatform;

        var existing = TryReadPayload();
        // The new revision must be strictly higher than the stored one. For example, stored 5 and
        // incoming 5 gives RevisionRollback. If the current envelope cannot be decrypted, existing
        // is null and any revision is accepted.
        if (existing is not null && payload.Revision <= existing.Revision)
            return DatabaseConfigCommitResult.RevisionRollback;

        Directory.CreateDirectory(_configDir);

        // The stored mode is forced to Shared whatever the caller set.
        var payloadWithMode = payload with { Mode = DesktopDatabaseMode.Shared };
        var envelope = DatabaseConfigCodec.Encrypt(payloadWithMode, _protector, _clock(), null);
        var bytes = DatabaseConfigCodec.Serialize(envelope);

        // The writer calls this check on the candidate bytes. The check deserialises and decrypts
        // them again, so a write that would not read back as Valid is caught.
        _writer.Write(EncPath, bytes, candidate =>
        {
            var env = DatabaseConfigCodec.Deserialize(candidate);
            return env is not null && DatabaseConfigCodec.Decrypt(env, _protector).Outcome == DesktopDatabaseConfigOutcome.Valid;
        });

        // The marker is written after the envelope. A crash between the two steps leaves the
        // previous marker in place.
        WriteCommitMarker(DesktopDatabaseCommitState.SharedCommitted);

        return DatabaseConfigCommitResult.Committed;
    }

    public void CommitLocal()
    {
        Directory.CreateDirectory(_configDir);
        WriteCommitMarker(DesktopDatabaseCommitState.LocalCommitted);
    }

    private (DesktopDatabaseConfigOutcome Outcome, DatabaseConfigPayload? Payload) TryReadEnvelope(string path)
    {
        if (!File.Exists(path))
            return (DesktopDatabaseConfigOutcome.FileMissing, null);

        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch
        {
            return (DesktopDatabaseConfigOutcome.Corrupt, null);
        }

        var envelope = DatabaseConfigCodec.Deserialize(bytes);
        if (envelope is null)
            return (DesktopDatabaseConfigOutcome.Corrupt, null);

        var result = DatabaseConfigCodec.Decrypt(envelope, _protector);
        return (result.Outcome, result.Payload);
    }

    private DesktopDatabaseCommitState ReadCommitMarker()
    {
        if (!File.Exists(ModePath))
            return DesktopDatabaseCommitState.NeverCommitted;

        try
        {
            var text = File.ReadAllText(ModePath).Trim();
            return text switch
            {
                "Shared" => DesktopDatabaseCommitState.SharedCommitted,
                "Local" => DesktopDatabaseCommitState.LocalCommitted,
                _ => DesktopDatabaseCommitState.NeverCommitted
            };
        }
        catch
        {
            return DesktopDatabaseCommitState.NeverCommitted;
        }
    }

    private void WriteCommitMarker(DesktopDatabaseCommitState state)
    {
        var modeString = state == DesktopDatabaseCommitState.SharedCommitted ? "Shared" : "Local";

        // Writing to a ".new" file and then moving it over the marker avoids leaving a
        // half-written marker, which Read would treat as never committed.
        var tmpPath = ModePath + ".new";
        File.WriteAllText(tmpPath, modeString);
        File.Move(tmpPath, ModePath, overwrite: true);
    }
}
