using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Aggregates;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation;

/// <summary>
/// The platform's business rules, seen as data. Every bootstrap key the tenant
/// bootstrap seeds maps to its <see cref="SystemRuleDefaults"/> factory, its
/// classification, and its display name.
///
/// The narrow constructors on <see cref="SystemRuleDefaults"/>
/// (<c>CreateReverseInventoryReopenRule</c>, <c>CreateStationRules</c>,
/// <c>CreateKdsSendRule</c>) are all reached from here.
/// </summary>
public static class SystemRuleCatalog
{
    /// <summary>
    /// Every factory takes the context and token, even those that never touch the database, so
    /// callers can await any entry the same way.
    /// </summary>
    private sealed record Entry(SystemRuleKind Kind, string Name,
        Func<ITenantDbContext, Guid, CancellationToken, Task<RuleDefinition>> Factory);

    /// <summary>
    /// Adapts a tenant-only constructor to the async factory shape so that sync and database-backed
    /// rules share one table. The context and the token are ignored.
    /// </summary>
    private static Func<ITenantDbContext, Guid, CancellationToken, Task<RuleDefinition>> Sync(
        Func<Guid, RuleDefinition> make) =>
        (_, tenantId, _) => Task.FromResult(make(tenantId));

    /// <summary>
    /// Ordinal comparison means keys match exactly, including case; "SYS:kds-send" is unknown and
    /// so gets the Core fallback.
    /// </summary>
    private static readonly Dictionary<string, Entry> Entries = new(StringComparer.Ordinal)
    {
        // ---- Single-purpose rules (the fixed set) ----
        ["sys:deduct-inventory-close"] = new(SystemRuleKind.Core,
            "Deduct inventory on ticket close",
            Sync(SystemRuleDefaults.CreateDeductInventoryRule)),
        ["sys:reverse-inventory-reopen"] = new(SystemRuleKind.Core,
            "Reverse inventory on ticket reopen",
            Sync(SystemRuleDefaults.CreateReverseInventoryReopenRule)),
        ["sys:entity-occupied-first-order"] = new(SystemRuleKind.Core,
            "Set entity Occupied on first order",
            Sync(SystemRuleDefaults.CreateEntityOccupiedFirstOrderRule)),
        ["sys:entity-available-close"] = new(SystemRuleKind.Core,
            "Set entity Available on ticket close",
            Sync(SystemRuleDefaults.CreateEntityReleaseRule)),
        ["sys:entity-occupied-seat"] = new(SystemRuleKind.Core,
            "Set entity Occupied on seat",
            Sync(SystemRuleDefaults.CreateEntitySeatRule)),
        ["sys:station-seat"] = new(SystemRuleKind.Core,
            "Seat the station when its session starts",
            Sync(t => SystemRuleDefaults.CreateStationRules(t)[0])),
        ["sys:station-release"] = new(SystemRuleKind.Core,
            "Release the station when its session ends",
            Sync(t => SystemRuleDefaults.CreateStationRules(t)[1])),
        ["sys:reverse-inventory-closed-void"] = new(SystemRuleKind.Core,
            "Reverse inventory on closed ticket void",
            Sync(SystemRuleDefaults.CreateClosedVoidReverseRule)),

        // ---- Per-tenant defaults ----
        ["sys:print-receipt-close"] = new(SystemRuleKind.Default,
            "Print receipt on ticket close",
            Sync(SystemRuleDefaults.CreatePrintReceiptRule)),
        ["sys:kds-send"] = new(SystemRuleKind.Default,
            "Send to KDS on order submit",
            Sync(SystemRuleDefaults.CreateKdsSendRule)),

        // The one rule assembled from the tenant's own bootstrap documents.
        ["sys:print-kitchen-send"] = new(SystemRuleKind.Default,
            "Print kitchen tickets on send", KitchenSendPrintAsync),
    };

    /// <summary>All known bootstrap keys.</summary>
    public static IReadOnlyCollection<string> Keys => Entries.Keys;

    /// <summary>Constitutional or default. Unknown key = Core (fail safe).</summary>
    public static SystemRuleKind KindOf(string? bootstrapKey) =>
        bootstrapKey is not null && Entries.TryGetValue(bootstrapKey, out var e)
            ? e.Kind
            : SystemRuleKind.Core;

    /// <summary>
    /// The row's Kind as an explicit string. For a system rule this is its kind from the
    /// bootstrap key (unknown is Core); for a non-system rule it is "Default" when the key
    /// names a default rule, otherwise null.
    /// </summary>
    public static string? WireKindOf(bool isSystem, string? bootstrapKey)
    {
        // A non-system row is tagged only when its key names a Default rule. Unknown keys and Core
        // keys both give null here, unlike the system branch.
        if (!isSystem)
            return bootstrapKey is not null && Entries.TryGetValue(bootstrapKey, out var e)
                   && e.Kind == SystemRuleKind.Default ? "Default" : null;

        // Unknown or null keys fall back to Core, so a system row always gets a kind string.
        return KindOf(bootstrapKey).ToString(); // "Core" or "Default"
    }

    /// <summary>Display name template for a bootstrap key, or null if unknown.</summary>
    public static string? NameOf(string key) =>
        Entries.TryGetValue(key, out var e) ? e.Name : null;

    /// <summary>The definition a fresh tenant should get for this bootstrap key.
    /// Most factories are sync; <see cref="KitchenSendPrintAsync"/> needs the tenant's
    /// print documents and therefore a database context.</summary>
    public static Task<RuleDefinition?> FactoryAsync(string key, ITenantDbContext db,
        Guid tenantId, CancellationToken ct) =>
        Entries.TryGetValue(key, out var e)
            ? e.Factory(db, tenantId, ct)
            : Task.FromResult<RuleDefinition?>(null);

    /// <summary>
    /// Built from the tenant's own kitchen and send slips. Returns null while either
    /// document is not present yet.
    /// </summary>
    private static async Task<RuleDefinition?> KitchenSendPrintAsync(ITenantDbContext db,
        Guid tenantId, CancellationToken ct)
    {
        // One query fetches both slips, projecting only Id and key; AsNoTracking keeps these rows
        // out of the change tracker of the shared context.
        var docs = await db.PrintDocuments.AsNoTracking()
            .Where(d => d.TenantId == tenantId
                        && (d.BootstrapKey == "kitchen-slip" || d.BootstrapKey == "send-slip"))
            .Select(d => new { d.Id, d.BootstrapKey })
            .ToListAsync(ct);

        // If a tenant has several documents with the same bootstrap key, the first row returned is
        // used, and the query has no ordering, so which one that is stays unspecified.
        var kitchen = docs.FirstOrDefault(d => d.BootstrapKey == "kitchen-slip")?.Id;
        var send = docs.FirstOrDefault(d => d.BootstrapKey == "send-slip")?.Id;

        // Both slip ids must be present; with either one missing the result is null, so no
        // half-wired rule is built before the tenant's print documents exist.
        return kitchen is { } k && send is { } s
            ? SystemRuleDefaults.CreateKitchenSendPrintRule(tenantId, k, s)
            : null;
    }
}
