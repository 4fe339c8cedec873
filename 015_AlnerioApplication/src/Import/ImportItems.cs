using Microsoft.Extensions.DependencyInjection;

namespace Alnerio.Application.Import;

public sealed record PlannedItem(
    Guid RowId, Guid? ExistingId,
    string? NameAr, string? NameEn, string? Sku, string? Barcode,
    string ItemType, string Tracking, string? Costing, Guid? BaseUnitId);

public sealed record ImportCommitSelection(
    IReadOnlyList<ImportWorkRow> Write,
    IReadOnlyList<ImportWorkRow> Held,
    IReadOnlyDictionary<Guid, string> Refused)
{
    // The wave both the commit and its preview read: every row that opened,
    // in any state, decided against the roster and tenant access; a row the
    // resolver refused waits out; then the writable subgraph, the dependency
    // run building it with the held rows worked in as a constraint. A held
    // wave holds its open descendants with it (held-aware rule), so what
    // follows is coherent.
    public static ImportCommitSelection Of(
        IEnumerable<ImportWorkRow> openRows, ImportLookups lookups, ImportAccess access)
    {
        var rows = openRows.ToList();
        // The refusal is decided for every open row, whatever its status or action.
        var refused = rows.Select(r => (r.Id, Why: access.RowRefusal(r, lookups)))
            .Where(x => x.Why is not null).ToDictionary(x => x.Id, x => x.Why!);
        var ready = rows.Where(r => r.Status == "ready").Select(r => r.Id).ToHashSet();

        // Skipped rows build no node, so they are never written and never counted as held. A lot
        // row keys its group by the resolved lot group, falling back to the raw product cell, and
        // carries its dish as the dependency.
        var nodes = rows.Where(r => r.Action != "skip").Select(r => r.Sheet == "lot"
            ? new DependencyNode(r.Id, r.Sheet, !refused.ContainsKey(r.Id),
                ImportChangeSet.LotGroupKey(r.Resolution, lookups) ?? r.Cell("lot.product"),
                ImportChangeSet.DishOf(r.Resolution)?.Key, null)
            : new DependencyNode(r.Id, r.Sheet, !refused.ContainsKey(r.Id),
                ImportChangeSet.DishOf(r.Resolution)?.Key ?? r.Cell("recipe.dish"),
                ImportChangeSet.IngredientOf(r.Resolution)?.Key ?? r.Cell("recipe.ingredient"),
                r.Sheet == "recipe" ? null : ImportChangeSet.RefOf(r).Key)).ToList();
        // Only rows whose status is "ready" can enter the plan; refused rows still join the graph
        // as not allowed, so rows that depend on them stay out.
        var plan = ImportDependencyGroups.WritableSet(nodes, ready);

        return new ImportCommitSelection(
            rows.Where(r => plan.Contains(r.Id)).ToList(),
            rows.Where(r => r.Action != "skip" && !plan.Contains(r.Id)).ToList(),
            refused);
    }
}
