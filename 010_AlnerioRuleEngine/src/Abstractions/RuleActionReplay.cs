namespace Alnerio.RuleEngine.Abstractions;

/// How safe it is to replay this execution's successful actions after a crash.
public enum RuleActionReplay
{
    /// <summary>
    /// Default when any action has non-transactional database effects.
    /// </summary>
    NeedsReview,   // some action's database effects aren't transactional — surface it in the admin UI
    Rerun,         // safe to re-run
    Skip,          // self-heals — skip
    /// <summary>
    /// Requires the original event time to decide.
    /// </summary>
    RerunIfRecent  // re-run only if the original event is still recent
}
