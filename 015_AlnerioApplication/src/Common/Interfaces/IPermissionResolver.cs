namespace Alnerio.Application.Common.Interfaces;

/// <summary>Resolves a user's effective permissions in a tenant; cached, so writes invalidate.</summary>
public interface IPermissionResolver
{
    Task<EffectivePermissions> ResolveAsync(Guid tenantId, Guid userId, CancellationToken ct = default);
    void Invalidate(Guid tenantId, Guid userId);
    void InvalidateTenant(Guid tenantId);
}
