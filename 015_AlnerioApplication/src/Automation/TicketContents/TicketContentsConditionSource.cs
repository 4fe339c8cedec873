using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Entities;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.TicketContents;

/// <summary>
/// Rule-condition property source for ticket contents. Loads the
/// <b>category-scope closure</b> of the ticket: the distinct product ids on its
/// non-void, non-cancelled order lines, plus every category assigned to those
/// products AND every ancestor of those categories.
///
/// Ancestor expansion means a rule that targets a top-level category (e.g. "Drinks")
/// still fires when the ticket contains a drink that lives in a nested category
/// (e.g. "Lattes"). Without this, only direct product → rule-category matches would
/// count, which is rarely what the merchant intends.
///
/// A ticket with no lines yields empty lists for both values.
/// </summary>
public class TicketContentsConditionSource : IRuleConditionPropertySource
{
    public const string CategoryIdsField = "ticket.categoryIds";
    public const string ProductIdsField = "ticket.productIds";

    // Cap on how many levels we'll climb when expanding categories upward. Real
    // taxonomies won't come near this; it exists so a malformed cycle can't spin forever.
    private const int MaxDepth = 32;

    private readonly ITenantDbContext db;

    public TicketContentsConditionSource(ITenantDbContext db)
    {
        this.db = db;
    }

    public string ConditionType => CategoryIdsField;

    /// <summary>
    /// Changes to either field name re-trigger this source, while ConditionType reports only the
    /// category field.
    /// </summary>
    public IReadOnlyList<string> TriggerTokens => [CategoryIdsField, ProductIdsField];

    public async Task<IReadOnlyDictionary<string, object>> LoadAsync(
        IRuleEvent ruleEvent,
        CancellationToken ct)
    {
        var ticketId = ReadTicketId(ruleEvent.Properties);
        if (ticketId is null)
        {
            // A missing or unusable ticket id returns no keys at all, not the two empty lists.
            return new Dictionary<string, object>();
        }

        // 1. Pull distinct active product ids directly off the ticket's order lines.
        var productRows = await db.OrderLines
            .AsNoTracking()
            .Where(l => l.TicketId == ticketId.Value
                        && l.State != "Voided"
                        && l.State != "Cancelled")
            .GroupJoin(
                db.Products.AsNoTracking(),
                l => l.ProductId,
                p => p.Id,
                (l, products) => new { l, products })
            .SelectMany(
                h => h.products.DefaultIfEmpty(),
                (h, p) => new { h.l.ProductId, CategoryId = p != null ? p.CategoryId : (Guid?)null })
            .ToListAsync(ct);

        // Several lines can carry the same product, so the ids are deduplicated here.
        var productIds = productRows.Select(r => r.ProductId).Distinct().ToList();

        // 2. Seed the category set from those products.
        var categoryIds = new HashSet<Guid>(
            productRows.Where(r => r.CategoryId.HasValue).Select(r => r.CategoryId!.Value));

        // 3. Expand upward to every ancestor. Load the parent map once for the tenant
        //    (tenants realistically carry tens of categories), then walk each seed
        //    through it until we hit null or revisit a node.
        if (categoryIds.Count > 0)
        {
            // The parent map is loaded only when there is at least one seed category, so tickets
            // without categorised products skip this query.
            var rows = await db.Categories
                .AsNoTracking()
                .Where(c => c.TenantId == ruleEvent.TenantId)
                .Select(c => new { c.Id, c.ParentCategoryId })
                .ToDictionaryAsync(c => c.Id, c => c.ParentCategoryId, ct);

            // Snapshot the seeds, because the loop adds ancestors to the same set and enumerating
            // a HashSet while it changes throws.
            foreach (var seed in categoryIds.ToList())
            {
                // A root category or an id missing from this tenant's map yields null, so that
                // seed adds no ancestors.
                Guid? cursor = rows.GetValueOrDefault(seed);
                var hops = 0;
                // For example, a seed Lattes with parent Coffee and grandparent Drinks adds
                // Coffee, then Drinks, then stops on Drinks' null parent after 2 hops.
                while (cursor.HasValue && hops < MaxDepth)
                {
                    // Add returns false for any id already present, including other seeds. Such a
                    // branch was or will be walked from its own seed, so stopping here loses
                    // nothing.
                    if (!categoryIds.Add(cursor.Value)) break; // already seen — cycle guard
                    cursor = rows.GetValueOrDefault(cursor.Value);
                    hops++;
                }
            }
        }

        return new Dictionary<string, object>
        {
            [CategoryIdsField] = categoryIds.ToList(),
            [ProductIdsField] = productIds,
        };
    }

    private static Guid? ReadTicketId(IReadOnlyDictionary<string, object> properties)
    {
        if (!properties.TryGetValue("ticket.id", out var raw))
        {
            return null;
        }

        // An empty Guid, whether typed or parsed from text, counts as no ticket.
        return raw switch
        {
            Guid guid when guid != Guid.Empty => guid,
            string text when Guid.TryParse(text, out var parsed) && parsed != Guid.Empty => parsed,
            _ => null,
        };
    }
}
