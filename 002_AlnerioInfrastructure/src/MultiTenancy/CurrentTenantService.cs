using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Infrastructure.MultiTenancy;

public sealed class CurrentTenantService : ICurrentTenantService
{
    public Guid TenantId { get; private set; }
    public Guid UserId { get; private set; }
    public Guid? BranchId { get; private set; }

    /// <summary>Access binding (nullable claims — not every token carries them).</summary>
    public Guid? TerminalId { get; private set; }
    public Guid? BoundPrinterId { get; private set; }

    // Mutable on purpose: TenantMiddleware populates this after it has
    // resolved the effective permissions. Default empty list so a
    // scope-less request (e.g. a background worker) fails closed rather
    // than granting every permission by accident.
    public IReadOnlyList<string> Permissions { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// A "*" entry grants everything. It is matched exactly, while named permissions match ignoring
    /// case.
    /// </summary>
    public bool HasPermission(string permission)
        => Permissions.Contains("*")
        || Permissions.Contains(permission, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Called once per request by TenantMiddleware after the session gate passes; the permissions
    /// list is kept as given, not copied.
    /// </summary>
    public void SetTenant(
        Guid tenantId,
        Guid userId,
        Guid? branchId,
        IReadOnlyList<string> permissions,
        Guid? terminalId = null,
        Guid? boundPrinterId = null)
    {
        TenantId = tenantId;
        UserId = userId;
        BranchId = branchId;
        Permissions = permissions;
        TerminalId = terminalId;
        BoundPrinterId = boundPrinterId;
    }
}
