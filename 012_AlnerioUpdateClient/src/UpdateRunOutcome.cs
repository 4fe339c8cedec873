namespace Alnerio.Update.Client;

/// <summary>
/// The settled outcome of one background update run (spec §11.4).
/// </summary>
public enum UpdateRunOutcome
{
    /// <summary>
    /// Mapped to CannotReach on the surface.
    /// </summary>
    NoManifest,
    Skipped,
    Notified,
    Triggered,
    Deferred,
    StageRejected,
    Aborted,
    /// <summary>
    /// Mapped to RetryExhausted on the surface.
    /// </summary>
    RetryBudgetExhausted,
}
