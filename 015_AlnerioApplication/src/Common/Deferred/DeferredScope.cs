namespace Alnerio.Application.Common.Deferred;

/// <summary>The tenant, branch, user and terminal a deferred event was recorded under.</summary>
public sealed record DeferredScope(
    Guid TenantId,
    Guid BranchId,
    Guid UserId,
    Guid? TerminalId);
