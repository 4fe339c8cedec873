namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>
/// Detects whether a workflow-bundle row write lost a unique-index race to a concurrent write.
/// Walks the inner chain of the exception looking for a unique-constraint violation on any
/// dialect there is: SQL Server error 2601/2627, Postgres error 23505. Hides the dialect
/// choice from handlers so the discipline is "detect-and-reuse-winner" uniformly.
/// </summary>
public interface IWorkflowBundleCollisionDetector
{
    /// <summary>
    /// True only for a unique-violation race, on either dialect. Any other exception should
    /// propagate rather than be treated as the winner.
    /// </summary>
    bool IsLostRace(Exception exception);
}
