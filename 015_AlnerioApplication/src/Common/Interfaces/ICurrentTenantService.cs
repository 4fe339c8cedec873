namespace Alnerio.Application.Common.Interfaces;

/// <summary>
/// The caller of the current request: tenant, user, branch and terminal binding plus the
/// effective permissions, set once per request by the host (or per deferred job by its dispatcher).
/// </summary>
public interface ICurrentTenantService
{
    Guid TenantId { get; }
    Guid UserId { get; }
    Guid? BranchId { get; }
    Guid? TerminalId { get; }
    Guid? BoundPrinterId { get; }
    IReadOnlyList<string> Permissions { get; }

    bool HasPermission(string permission);

    void SetTenant(
        Guid tenantId,
        Guid userId,
        Guid? branchId,
        IReadOnlyList<string> permissions,
        Guid? terminalId = null,
        Guid? boundPrinterId = null);
}
