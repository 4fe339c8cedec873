namespace Alnerio.Application.Database;

/// <summary>
/// Single classification result for the current desktop database config payload.
/// </summary>
/// <remarks>
/// <see cref="CommitState"/> answers history. <see cref="Outcome"/> answers
/// whether the current payload is usable. Keeping those axes separate lets the
/// selector allow maintenance without guessing, while still ignoring never-committed
/// initial setup state.
/// </remarks>
public sealed record DesktopDatabaseConfigReadResult
{
    /// <summary>
    /// Historical relationship between config rows and their integrity metadata.
    /// </summary>
    public required DesktopDatabaseCommitState CommitState { get; init; }

    /// <summary>
    /// Validity outcome for the current config payload.
    /// </summary>
    public required DesktopDatabaseConfigOutcome Outcome { get; init; }

    /// <summary>
    /// Mode from the current payload. Null for missing or invalid payloads.
    /// </summary>
    public DesktopDatabaseMode? PayloadMode { get; init; }

    /// <summary>
    /// True when the current payload contains runtime credentials.
    /// </summary>
    public bool HasRuntimeCredentials { get; init; }

    /// <summary>
    /// True when the current committed payload contains migrator credentials.
    /// </summary>
    public bool HasMigratorCredentials { get; init; }

    /// <summary>
    /// True when the committed runtime role lacks its schema fingerprint.
    /// </summary>
    public bool MigrationRequired { get; init; }

    /// <summary>
    /// True when a committed runtime failure can use the dormant migrator
    /// credential to repair/re-stamp before selection is retried.
    /// </summary>
    public bool RecoveryAvailable { get; init; }

    /// <summary>
    /// Initial setup evidence: no committed metadata and no current credentials,
    /// even though local config keys or Data Protection state may still exist.
    /// </summary>
    public static DesktopDatabaseConfigReadResult NeverCommitted { get; } = new()
    {
        CommitState = DesktopDatabaseCommitState.NeverCommitted,
        Outcome = DesktopDatabaseConfigOutcome.Missing
    };
}
