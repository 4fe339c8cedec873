using System;
using System.Collections.Generic;
using System.Linq;
using Alnerio.Domain.Entities;

namespace Alnerio.Application.Import;

/// <summary>
/// One planned expiry lot row: its batch number and expiry date, its quantity in sale and base units,
/// its base cost and factor, and whether it has already expired.
/// </summary>
public sealed record PlannedLot(
    Guid RowId,
    string BatchNumber,
    DateTime ExpiryDate,
    decimal SaleQuantity,
    decimal BaseQuantity,
    decimal BaseCost,
    decimal Factor,
    bool Expired);

/// <summary>
/// All the lot rows one product reference flows across under one sale presentation, held together
/// because they establish a single base unit and, for a new item, create that item once.
/// </summary>
public sealed record PlannedLotGroup(
    string Key,
    ImportRef Product,
    Guid? ProductRowId,
    Guid? ExistingItemId,
    bool CreatesItem,
    Guid BaseUnitId,
    string? ItemBarcode,
    IReadOnlyList<PlannedLot> Lots);

/// <summary>
/// A single opening-balance row: which product it belongs to and in which sale units.
/// </summary>
public sealed record OpeningPlan(Guid RowId, ImportRef Item, decimal SaleQuantity, decimal BaseQuantity,
                                 decimal BaseCost, Guid BaseUnitId, bool CreatesConfig, decimal Factor = 1m);

/// <summary>
/// The product rows of a lot sheet that match a name, together with the catalogue candidates the name
/// matches and those candidates that no matching row already covers.
/// </summary>
public sealed record LotIdentities(IReadOnlyList<ImportWorkRow> Rows, IReadOnlyList<Guid> Saved, IReadOnlyList<Guid> Others)
{
    /// <summary>How many distinct products the rows name, plus the candidates no row covers.</summary>
    public int Count => Rows.Select(p => ImportChangeSet.RefOf(p).Key).Distinct().Count() + Others.Count;

    /// <summary>
    /// Every product reference the rows and the matched candidates name, each once.
    /// </summary>
    public IReadOnlyList<ImportRef> Refs =>
        Rows.Select(ImportChangeSet.RefOf).Concat(Saved.Select(ImportRef.To)).DistinctBy(x => x.Key).ToList();

    /// <summary>
    /// Convenience entry point: wraps the live product rows of the sheet and delegates to the
    /// matching that follows, so callers need not build a LotProductRows themselves.
    /// </summary>
    public static LotIdentities Of(IEnumerable<ImportWorkRow> liveProductRows, string name, ImportLookups lookups) =>
        new LotProductRows(liveProductRows).Identities(name, lookups);

    /// <summary>
    /// Matches the name against the catalogue, takes the sheet rows matching it, and keeps as others
    /// the candidates that no row's target, nor any row's open candidates, already cover.
    /// </summary>
    internal static LotIdentities Of(
        LotProductRows sheet, string name, ImportLookups lookups)
    {
        // Only the name is passed; the other lookup arguments are null, so the candidates come
        // from the name alone.
        var own = ImportMatcher.ProductByReference(lookups.Index, null, name, null);
        // Sheet rows are matched against both the name and the catalogue candidates, so a row
        // bound to one of those items counts even if its own name differs.
        var rows = sheet.Matching(name, own.Candidates);
        var covered = new HashSet<Guid>();
        foreach (var row in rows)
        {
            // A row already resolved to an item covers that item, so it is not offered again as a
            // separate product.
            if (row.Resolution.TargetId is { } target) covered.Add(target);
            // Open candidates count as covered only while no action is chosen; once a row's action
            // is decided, its leftover candidates can reappear as others.
            if (row.Resolution.Candidates is { } candidates && !row.Resolution.ActionChosen)
                covered.UnionWith(candidates);
        }
        // Saved keeps every candidate, covered or not, so Refs names each matched item once even
        // when a row also names it.
        return new(rows, own.Candidates, own.Candidates.Where(c => !covered.Contains(c)).ToList());
    }
}
