using System.Collections.Concurrent;

namespace Alnerio.Application.Inventory.Stores;

/// <summary>
/// The per-process stock-integrity state.
/// </summary>
public sealed class StoreIntegrityState : IStoreIntegrityState
{
    /// <summary>
    /// Kept in memory per process: every process keeps its own copy and it is lost on restart, when
    /// each tenant reads Unverified again.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, StoreIntegrity> _byTenant = new();

    /// <summary>
    /// A tenant never set reads as Unverified, which Blocks lets through.
    /// </summary>
    public StoreIntegrity Get(Guid tenantId) =>
        _byTenant.GetValueOrDefault(tenantId, StoreIntegrity.Unverified);

    public void Set(Guid tenantId, StoreIntegrity value) => _byTenant[tenantId] = value;

    /// <summary>
    /// Whether stock entries are refused for the tenant. Only <c>Failed</c> blocks:
    /// <c>Unverified</c> and <c>Verified</c> let through.
    /// </summary>
    public bool Blocks(Guid tenantId) => Get(tenantId) == StoreIntegrity.Failed;
}
