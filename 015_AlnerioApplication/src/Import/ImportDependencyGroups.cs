namespace Alnerio.Application.Import;

// Recipe and lot rows are saved all-or-nothing per dish and per product, so they are
// admitted as groups rather than node by node.
//
// A dish's recipe rows go into the plan only if every one of them, every product row of
// that dish and every ingredient row its components name is ready and writable; otherwise
// the dish's product rows are taken out of the plan too.
//
// A product's lot rows go into the plan only if every one of them is ready and writable
// and every product row they name is already in the plan.
public sealed record DependencyNode(Guid Id, string Sheet, bool Writable,
    string? DishKey, string? IngredientKey, string? NameKey);

public static class ImportDependencyGroups
{
    /// <summary>
    /// Groups are keyed the same way the matcher resolves names, so spelling variants land in one
    /// group.
    /// </summary>
    private static string Key(string? s) => ImportMatcher.Key(s);

    // Grouping uses the same key the matcher resolves on, so the plan and the save agree
    // about which row belongs to a group.
    public static HashSet<Guid> WritableSet(IReadOnlyList<DependencyNode> rows,
        IReadOnlySet<Guid> ready)
    {
        // Several product rows may share one name key. A dish group then depends on all of them.
        var products = rows.Where(r => r.Sheet == ImportColumns.ProductSheet)
            .GroupBy(r => Key(r.NameKey)).ToDictionary(g => g.Key, g => g.ToList());
        var ingredients = rows.Where(r => r.Sheet == ImportColumns.IngredientSheet)
            .GroupBy(r => Key(r.NameKey)).ToDictionary(g => g.Key, g => g.ToList());
        // Product and ingredient rows start in the plan on their own readiness. Recipe and lot
        // rows only enter through their group checks below.
        var plan = rows.Where(r => r.Sheet is not (ImportColumns.RecipeSheet or ImportColumns.LotSheet)
                                   && Ok(r)).Select(r => r.Id).ToHashSet();
        bool Ok(DependencyNode n) => ready.Contains(n.Id) && n.Writable;

        // The ingredient rows the file gives under a recipe row's component name.
        static IEnumerable<DependencyNode> Members(DependencyNode m, Dictionary<string, List<DependencyNode>> by)
            => by.GetValueOrDefault(Key(m.IngredientKey)) ?? [];

        foreach (var g in rows.Where(r => r.Sheet == ImportColumns.RecipeSheet).GroupBy(r => Key(r.DishKey)))
        {
            var plannedRows = g.ToList();
            // These are the product rows whose name matches the dish. An empty list means the dish
            // is not on the Products sheet and the group depends only on its recipe and ingredient
            // rows.
            var standing = products.GetValueOrDefault(g.Key) ?? [];
            // Ingredients not on the sheet contribute no rows here, so they do not block the dish.
            var nested = plannedRows.SelectMany(m => Members(m, ingredients)).ToList();
            var fit = plannedRows.All(Ok)
                && standing.All(Ok)
                && nested.All(Ok);
            // A failing dish also removes its product rows from the plan, so a product is never
            // saved without its recipe.
            if (fit) plan.UnionWith(plannedRows.Select(m => m.Id));
            else plan.ExceptWith(standing.Select(d => d.Id));
        }

        // Lot groups run after the recipe loop, so a product removed because its dish failed also
        // keeps its lots out.
        foreach (var g in rows.Where(r => r.Sheet == ImportColumns.LotSheet).GroupBy(r => Key(r.DishKey)))
        {
            var members = g.ToList();
            // Every product row under the lot's name key must still be in the plan. A name with no
            // product rows passes, because All over an empty list is true.
            if (members.All(Ok) && members.All(m =>
                    (products.GetValueOrDefault(Key(m.IngredientKey)) ?? []).All(p => plan.Contains(p.Id))))
                plan.UnionWith(members.Select(m => m.Id));
        }

        // The result holds row ids only. Order is not preserved.
        return plan;
    }
}
