using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Domain.Procurement.Entities;

namespace Alnerio.Domain.Inventory;

/// <summary>
/// Store-aware location: the (branch, store) pair every
/// stock / movement / document resolves to. A value object — <c>BranchId</c> is delegated,
/// never a stored duplicate.
/// Built only from a loaded aggregate (<see cref="Of"/> member-read overloads do NO repository
/// / DB reads) or the branch main-store fallback (<see cref="Main"/>). Command handlers that
/// accept an OPTIONAL <c>StoreId</c> resolve it there via
/// <see cref="IInventoryRepository.ResolveStoreAsync"/>; handlers with a MANDATORY store
/// build the ref via <see cref="IInventoryRepository.RequireStoreAsync"/> (VA-13, §18.3 &lt;200&gt;).
///
/// The public <see cref="Main"/>(branch) entry takes a branch id only; every Sub-store path
/// goes through <see cref="Of"/> or <see cref="From"/>(<see cref="Store"/>), reading the
/// branch from the loaded row or store.
///
/// Equality is field equality (<see cref="Equals(StoreRef)"/>) over both halves.
/// Lives in the domain layer (pure C#, no Application/EF deps) so <c>ProcurementCommands.cs</c>
/// (also domain) can carry a mandatory <c>StoreRef</c> on its resolved-context record without
/// a layering violation — <c>IInventoryRepository.RequireStoreAsync</c> builds it.
/// </summary>
public readonly record struct StoreRef
{
    // Backing fields; the published API keeps <see cref="BranchId"/>/<see cref="StoreId"/>.
    private readonly Guid _branchId;
    /// <summary>
    /// Both halves are non-empty on every instance built through the factories; only
    /// default(StoreRef) holds empty ids.
    /// </summary>
    private readonly Guid _storeId;

    /// <summary>
    /// The owning branch. <see cref="Guid.Empty"/> on a default <c>StoreRef</c> (any ctor that
    /// resolves WITH a store — <see cref="From"/>, <see cref="Of"/> — guarantees both halves
    /// are non-empty).
    /// </summary>
    public Guid BranchId => _branchId;
    /// <summary>
    /// The resolved store. <see cref="Guid.Empty"/> only on a default <c>StoreRef</c>
    /// (see <see cref="Require"/>).
    /// </summary>
    public Guid StoreId => _storeId;

    /// <summary>
    /// Private so every constructed value goes through Make and its empty-id check.
    /// </summary>
    private StoreRef(Guid branchId, Guid storeId)
    { _branchId = branchId; _storeId = storeId; }

    /// <summary>
    /// True when both halves are real (non-<see cref="Guid.Empty"/>). A <c>default(StoreRef)</c>
    /// value is NOT set — the empty "no store resolved yet" sentinel.
    /// </summary>
    public bool IsSet => BranchId != Guid.Empty && StoreId != Guid.Empty;

    /// <summary>The required contract: returns self, or throws STORE_REQUIRED.</summary>
    public StoreRef Require()
    {
        // Returns a copy of this value, so callers can chain it on a possibly-default ref.
        if (!IsSet)
            throw Missing();
        return this;
    }

    /// <summary>Any loaded store — branch from store.BranchId (GRN, SR, RMA, movements).</summary>
    internal static StoreRef From(Store store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Branch comes from the store row, never from the caller, so the pair cannot mismatch.
        return Make(store.BranchId, store.Id);
    }

    /// <summary>Branch main store — DB row exists since 093 backfill (StoreId = BranchId).</summary>
    public static StoreRef Main(Guid branchId) => Make(branchId, branchId);

    /// <summary>Any stock layer.</summary>
    public static StoreRef Of(BranchStock row) => Make(row.BranchId, row.StoreId);

    /// <summary>Any stock layer.</summary>
    public static StoreRef Of(BatchStock row) => Make(row.BranchId, row.StoreId);

    /// <summary>Any stock layer.</summary>
    public static StoreRef Of(SerialNumberRecord row) => Make(row.BranchId, row.StoreId);

    /// <summary>Any movement journal entry.</summary>
    public static StoreRef Of(StockMovement row) => Make(row.BranchId, row.StoreId);

    /// <summary>Any open or closed document.</summary>
    public static StoreRef Of(CustomerReturn row) => Make(row.BranchId, row.StoreId);

    /// <summary>Any open or closed document.</summary>
    public static StoreRef Of(RmaRequest row) => Make(row.BranchId, row.StoreId);

    /// <summary>Any open or closed document.</summary>
    public static StoreRef Of(PurchaseOrder row) => Make(row.BranchId, row.StoreId);

    /// <summary>Any open or closed document.</summary>
    public static StoreRef Of(PurchaseInvoice row) => Make(row.BranchId, row.StoreId);

    /// <summary>Any open or closed document.</summary>
    public static StoreRef Of(SupplierReturn row) => Make(row.BranchId, row.StoreId);

    /// <summary>Any open or closed document.</summary>
    public static StoreRef Of(StockCount row) => Make(row.BranchId, row.StoreId);

    /// <summary>Any open or closed document.</summary>
    public static StoreRef Of(DestructionLog row) => Make(row.BranchId, row.StoreId);

    private static StoreRef Make(Guid branchId, Guid storeId)
    {
        // Inventory stock rows carry the owning branch directly (STK-01), so neither id may
        // be empty. Any call site that passes empty for a missing half is caught by the
        // VA-13 ratchet (NEVER pass Guid.Empty as the branch/store half, §18.3 <200>).
        if (branchId == Guid.Empty || storeId == Guid.Empty)
            throw Missing();
        // Reached only when both ids are non-empty, so IsSet is always true for a factory-built
        // ref.
        return new StoreRef(branchId, storeId);
    }

    /// <summary>
    /// The factory's missing-id failure: <c>STORE_REQUIRED</c>. Manifests when a loaded row /
    /// store carries an empty id (e.g. a <c>default</c> stock row).
    /// </summary>
    public static DomainException Missing() => new("STORE_REQUIRED", "A store is required.");
}
