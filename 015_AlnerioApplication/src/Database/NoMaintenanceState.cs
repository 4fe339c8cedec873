namespace Alnerio.Application.Database;

/// <summary>
/// Maintenance state that always reports non-maintenance.
/// </summary>
public sealed class NoMaintenanceState : IDesktopMaintenanceState
{
    /// <summary>
    /// Constant false, so any check gated on maintenance always takes the normal path when this
    /// state is registered.
    /// </summary>
    public bool IsInMaintenance => false;

    /// <summary>
    /// Null pairs with IsInMaintenance being false; there is never a reason to show.
    /// </summary>
    public string? Reason => null;
}
