using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing;

/// <summary>
/// Tells a concurrent upsert winning the write ordering other than the qualified insert apart
/// from a failure the command should propagate.
/// </summary>
/// <remarks>
/// Each questions filtered unique indexes on the full registered key set, so a match means the
/// index that was hit is precisely the qualified rule the caller was writing; the provider error
/// numbers behind them are deliberately hidden.
/// </remarks>
public interface IRoutingCollisionDetector
{
    /// <summary>
    /// True when the exception is the unique index over a (printer, qualified category, document)
    /// triple.
    /// </summary>
    bool IsRoutingCollision(DbUpdateException exception);

    /// <summary>
    /// True when the exception is the (tenant, branch, name) printer index. Separate from
    /// <see cref="IsRoutingCollision"/> because a concurrent run of the same seed-naming command
    /// is expected, while a rename-to-a-name-in-use collision is not and the caller should not
    /// be allowed to resolve it.
    /// </summary>
    bool IsPrinterNameCollision(DbUpdateException exception);

    /// <summary>True when the exception is the unique index over a rule's scope.</summary>
    bool IsRuleScopeCollision(DbUpdateException exception);
}
