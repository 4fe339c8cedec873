using Alnerio.Application.Database;

namespace Alnerio.Infrastructure.SharedPostgres;

/// <summary>
/// What the shared boot found, held for the life of the server: whether it runs in maintenance
/// (and why) and which installation and tenant the shared database belongs to.
/// </summary>
public sealed class SharedRuntimeState : IDesktopMaintenanceState
{
    public bool IsInMaintenance { get; set; }
    public string? Reason { get; set; }
    public Guid TenantId { get; set; }
    public Guid InstallationId { get; set; }
}
