/*
 * Defines the result record that ApplyPipeline returns: an outcome plus a reason string. Static
 * factories build each outcome. Succeeded treats Committed, AlreadyApplied and Idle as success, so
 * rollbacks and quarantines count as failures.
 */
namespace Alnerio.Updater.Pipeline;

/// <summary>Outcome of an <see cref="ApplyPipeline"/> run.</summary>
public sealed record ApplyResult(ApplyOutcome Outcome, string? Reason, string? Version = null, long ReleaseSequence = 0)
{
    /// <summary>True for any success-ish outcome (committed, already-applied, or idle).</summary>
    public bool Succeeded => Outcome is ApplyOutcome.Committed or ApplyOutcome.AlreadyApplied or ApplyOutcome.Idle;

    /// <summary>
    /// This is the only factory that sets Version and ReleaseSequence; the others leave null and 0.
    /// For example, ("1.2.0", 7) gives the reason "committed 1.2.0 (seq 7)".
    /// </summary>
    public static ApplyResult Committed(string version, long seq) =>
        new(ApplyOutcome.Committed, $"committed {version} (seq {seq})", version, seq);

    public static ApplyResult AlreadyApplied(string id) =>
        new(ApplyOutcome.AlreadyApplied, $"update '{id}' already applied");

    public static ApplyResult Unknown(string id) =>
        new(ApplyOutcome.UnknownUpdate, $"no staged release matches update id '{id}'");

    /// <summary>
    /// The caller's reason is stored unchanged, unlike the id-based factories, which compose their
    /// own text.
    /// </summary>
    public static ApplyResult VerificationFailed(string reason) => new(ApplyOutcome.VerificationFailed, reason);

    public static ApplyResult BackupMissing(string reason) => new(ApplyOutcome.BackupMissing, reason);

    public static ApplyResult StopFailed(string reason) => new(ApplyOutcome.StopFailed, reason);

    public static ApplyResult RolledBack(string reason) => new(ApplyOutcome.RolledBack, reason);

    public static ApplyResult Quarantined(string reason) => new(ApplyOutcome.Quarantined, reason);

    public static ApplyResult Idle(string reason) => new(ApplyOutcome.Idle, reason);
}
