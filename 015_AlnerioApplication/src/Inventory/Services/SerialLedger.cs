using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;

namespace Alnerio.Application.Inventory.Services;

/// <summary>
/// The serial ledger's loads for stock movements. A withdrawal takes Available
/// units by number (<see cref="LoadForRemovalAsync"/>). An increase puts
/// written-off units back (<see cref="LoadForIncreaseAsync"/>). A receipt reads
/// the numbers already on file (<see cref="LoadFoundForReceiveAsync"/>); a
/// number of another item is refused there.
/// </summary>
public static class SerialLedger
{
    /// <summary>
    /// The units a withdrawal takes, by number: each must be Available, of this
    /// item, in this store — otherwise the number is refused by name.
    /// </summary>
    public static async Task<List<SerialNumberRecord>> LoadForRemovalAsync(
        ITenantDbContext db,
        Guid tenantId,
        Guid inventoryItemId,
        StoreRef store,
        IReadOnlyCollection<string> serialNumbers,
        decimal quantityInBaseUnit,
        CancellationToken ct)
    {
        // The number of names must equal the quantity exactly, so a fractional or mismatched
        // quantity is refused before any row is read.
        var names = ValidateNames(
            serialNumbers,
            quantityInBaseUnit,
            RemovalRequiresSerials,
            verb: "Removing");

        var candidates = await LoadNamedAsync(db, tenantId, store, [inventoryItemId], names, ct);
        // The query has already filtered by store and item; PickNamed repeats those checks and
        // adds the status, so a unit in another state counts as missing.
        return PickNamed(candidates, inventoryItemId, store, names, status: "Available");
    }

    /// <summary>
    /// The units a return puts back, by number: each must be a Damaged unit of
    /// this item, in this store. A number the ledger has never seen — or one of
    /// another item's — is refused by name, never silently begun as a new unit.
    /// </summary>
    public static async Task<List<SerialNumberRecord>> LoadForIncreaseAsync(
        ITenantDbContext db,
        Guid tenantId,
        Guid inventoryItemId,
        StoreRef store,
        IReadOnlyCollection<string> serialNumbers,
        decimal quantityInBaseUnit,
        Func<DomainException> refusal,
        CancellationToken ct)
    {
        var names = ValidateNames(
            serialNumbers,
            quantityInBaseUnit,
            refusal,
            verb: "Adding");

        var candidates = await LoadNamedAsync(db, tenantId, store, [inventoryItemId], names, ct);
        // Only Damaged units qualify here, so a number never seen before fails as not written off
        // instead of creating a new record.
        return PickNamed(candidates, inventoryItemId, store, names, status: "Damaged");
    }

    /// <summary>
    /// The serial numbers already on file for a receipt's names, keyed by
    /// number. A number of another item, or one of this item that is neither
    /// Returned nor Damaged in the receiving branch, is refused as a duplicate.
    /// </summary>
    public static async Task<Dictionary<string, SerialNumberRecord>> LoadFoundForReceiveAsync(
        ITenantDbContext db,
        Guid tenantId,
        Guid inventoryItemId,
        StoreRef receiving,
        IReadOnlyCollection<string> serialNumbers,
        CancellationToken ct)
    {
        // Require is called on the receiving store before the query, so a receipt without a store
        // fails before any row is read.
        var branchId = receiving.Require().BranchId;
        // This query ignores item and store, because a number belonging to any item of the tenant
        // still blocks reuse.
        var found = await db.SerialNumbers
            .Where(s => s.TenantId == tenantId && serialNumbers.Contains(s.SerialNumber))
            .ToListAsync(ct);

        // Only this item's Returned units, or its Damaged units in the
        // receiving branch, may be received again.
        var clashing = found
            .Where(s => s.InventoryItemId != inventoryItemId
                || (s.Status != "Returned"
                    && !(s.Status == "Damaged" && s.BranchId == branchId)))
            .Select(s => s.SerialNumber)
            .ToList();
        // Every clashing number is reported in one exception, not only the first.
        if (clashing.Count > 0)
        {
            throw new DomainException(
                "DUPLICATE_SERIAL",
                $"Serial numbers already exist: {string.Join(", ", clashing)}")
            {
                Details = new { Serials = string.Join(", ", clashing) }
            };
        }

        // Keys compare ordinally, so a caller's lookup must use exactly the stored spelling; no
        // trimming or case folding happens here.
        return found.ToDictionary(s => s.SerialNumber, StringComparer.Ordinal);
    }

    /// <summary>
    /// Every unit a count names for the given serial-tracked items in this
    /// store, in one round trip; empty when there are no items or no names.
    /// </summary>
    public static Task<List<SerialNumberRecord>> PreloadNamedAsync(
        ITenantDbContext db,
        Guid tenantId,
        StoreRef store,
        IReadOnlyCollection<Guid> serialItemIds,
        IReadOnlyCollection<string> names,
        CancellationToken ct) =>
        serialItemIds.Count == 0 || names.Count == 0
            ? Task.FromResult(new List<SerialNumberRecord>())
            : LoadNamedAsync(db, tenantId, store, serialItemIds, names, ct);

    /// <summary>
    /// A count's units, by number, picked from the preloaded rows: a shortage
    /// takes exactly the named Available units; a surplus takes exactly the
    /// named written-off ones. Items not tracked by serial, or no variance,
    /// yield nothing.
    /// </summary>
    public static List<SerialNumberRecord> ForCountVariance(
        InventoryItem item,
        StoreRef store,
        decimal variance,
        IReadOnlyCollection<string> namedSerials,
        IReadOnlyCollection<SerialNumberRecord> preloaded)
    {
        // Zero variance or a non-serial item returns before validation, so no names are required
        // in those cases.
        if (item.TrackingMode != "Serial" || variance == 0)
            return [];

        // A surplus must name written-off units of this item; without names
        // it is refused.
        if (variance > 0)
        {
            var acquired = ValidateNames(
                namedSerials,
                variance,
                CountIncreaseNotAllowed,
                verb: "Adding");
            return PickNamed(
                preloaded,
                item.Id,
                store,
                acquired,
                "Damaged");
        }

        // A shortage has a negative variance, so it is negated here. For example, a variance of -3
        // needs exactly three Available names.
        var shorted = ValidateNames(
            namedSerials,
            -variance,
            RemovalRequiresSerials,
            verb: "Removing");
        return PickNamed(
            preloaded,
            item.Id,
            store,
            shorted,
            status: "Available");
    }

    /// <summary>
    /// Writes a count's variance to its units: a shortage writes them off
    /// against the movement, a surplus recovers them.
    /// </summary>
    public static void ApplyCountVariance(
        IEnumerable<SerialNumberRecord> serials,
        decimal variance,
        Guid movementId)
    {
        foreach (var s in serials)
        {
            // A positive variance recovers the units. Zero never reaches this loop with records,
            // because ForCountVariance returns nothing for it.
            if (variance < 0) s.WriteOff(movementId);
            else s.Recover();
        }
    }

    /// <summary>
    /// This is public so count handlers can raise the same refusal when a surplus has no names.
    /// </summary>
    public static DomainException CountIncreaseNotAllowed() =>
        new(
            "SERIAL_COUNT_INCREASE_NOT_ALLOWED",
            "A count cannot add units of a serial-tracked item without naming the written-off units "
            + "found. Receive new units through Receive Stock with their serial numbers, then count "
            + "again.");

    private static DomainException RemovalRequiresSerials() =>
        new(
            "SERIAL_NUMBERS_REQUIRED",
            "Serial numbers are required to remove units of a serial-tracked item.");

    private static List<string> ValidateNames(
        IReadOnlyCollection<string> serialNumbers,
        decimal quantityInBaseUnit,
        Func<DomainException> whenNone,
        string verb)
    {
        // A null list and an empty list both get the caller's refusal, not a count mismatch.
        if (serialNumbers == null || serialNumbers.Count == 0)
            throw whenNone();

        // Comparing an int with a decimal means a quantity such as 2.5 can never match, so it is
        // always refused here.
        if (serialNumbers.Count != quantityInBaseUnit)
        {
            throw new DomainException(
                "SERIAL_COUNT_MISMATCH",
                $"{verb} {quantityInBaseUnit} units needs exactly {quantityInBaseUnit} serial numbers; "
                + $"{serialNumbers.Count} were given.")
            { Details = new { Quantity = quantityInBaseUnit, SerialsGiven = serialNumbers.Count } };
        }

        // Distinct compares exact strings with the default comparer, so the same number typed in
        // different cases is not caught here.
        var distinct = serialNumbers.Distinct().ToList();
        if (distinct.Count != serialNumbers.Count)
            throw new DomainException("SERIALS_DUPLICATE", "Serial numbers must not contain duplicates.");

        return distinct;
    }

    private static Task<List<SerialNumberRecord>> LoadNamedAsync(
        ITenantDbContext db,
        Guid tenantId,
        StoreRef store,
        IReadOnlyCollection<Guid> itemIds,
        IReadOnlyCollection<string> names,
        CancellationToken ct)
    {
        // Require on the store runs before the query is built, so a missing store throws instead
        // of matching nothing.
        var storeId = store.Require().StoreId;
        return db.SerialNumbers
            .Where(s => s.TenantId == tenantId
                        && s.StoreId == storeId
                        && itemIds.Contains(s.InventoryItemId)
                        && names.Contains(s.SerialNumber))
            .ToListAsync(ct);
    }

    private static List<SerialNumberRecord> PickNamed(
        IEnumerable<SerialNumberRecord> candidates,
        Guid inventoryItemId,
        StoreRef store,
        IReadOnlyCollection<string> names,
        string status)
    {
        var storeId = store.Require().StoreId;
        var records = candidates
            .Where(s => s.InventoryItemId == inventoryItemId
                        && s.StoreId == storeId
                        && s.Status == status
                        && names.Contains(s.SerialNumber))
            .ToList();

        // Only the first unmatched name is reported, in request order.
        var missing = names.FirstOrDefault(n => records.All(s => s.SerialNumber != n));
        if (missing is not null)
        {
            // The status passed in decides the error. Damaged means a unit being put back, and any
            // other status is reported as not available.
            if (status == "Damaged")
              throw new DomainException(
                "SERIAL_NOT_WRITTEN_OFF",
                $"Serial number {missing} is not a written-off unit of this item in this store.")
              { Details = new { Serial = missing } };

            throw new DomainException(
                "SERIAL_NOT_AVAILABLE",
                $"Serial number {missing} is not available in this store.")
            { Details = new { Serial = missing } };
        }

        return records;
    }
}
