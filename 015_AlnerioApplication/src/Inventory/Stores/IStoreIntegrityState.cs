namespace Alnerio.Application.Inventory.Stores;

/// <summary>
/// Frozen head of the store integrity state machine's singleton registration. The machine's
/// evolving methods (consult after the answer reads, Failed sticky when consultation is
/// disabled, staleness after a jump, reset at install, re-verify on failure, SignalR fan-out
/// on change) pile onto this interface in later steps without changing the implementation's
/// singleton identity.
/// </summary>
public interface IStoreIntegrityState
{
    /// <summary>The tenant's state after the consultation the read itself triggered.</summary>
    StoreIntegrity Get(Guid tenantId);

    /// <summary>Overwrites the tenant's state; the transitions above are built from this.</summary>
    void Set(Guid tenantId, StoreIntegrity value);

    /// <summary>
    /// The gate predicate dependent commands apply: true exactly while state is Failed. A
    /// tenant consulting as Unverified must keep committing, because a verdict commits
    /// receipts, payments, orders and kitchen routing on a tenant that is still serving, and
    /// the consultation's first attempt legitimately lands on a slow store.
    /// </summary>
    bool Blocks(Guid tenantId);
}
