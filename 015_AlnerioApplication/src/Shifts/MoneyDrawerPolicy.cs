using Alnerio.Domain.Shifts;

namespace Alnerio.Application.Shifts;

/// <summary>
/// One physical cash drawer associated with a branch. A device-owned drawer
/// carries its device's id; a branch-wide fallback drawer has no owner
/// (<see cref="TerminalId"/> null).
/// </summary>
public sealed record ShiftDrawer(
    Guid Key,
    Guid? TerminalId,
    string? Name,
    bool IsOwnDevice)
{
    /// <summary>Single branch-wide drawer (no device rows present).</summary>
    public static readonly ShiftDrawer BranchWide = new(Guid.Empty, null, null, true);
}

/// <summary>
/// Drawer routing context for a money operation, resolved once from the
/// session's till. Shift-less callers (single-till recovery, branch rollup)
/// pass nulls and fall back to the first open shift at the branch.
/// </summary>
/// <param name="IsTillWithoutDrawer">True when the till has no physical drawer of its own; money ops
/// must then route to the branch's open shift, not a device's own shift.</param>
public sealed record MoneyDrawer(
    ShiftScope Scope,
    ShiftDrawer Drawer,
    Guid? ShiftId,
    bool IsTillsOwnDrawer,
    bool IsTillWithoutDrawer = false);
