namespace Alnerio.Application.Catalog.Pricing;

using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Entities;
using Microsoft.EntityFrameworkCore;

// Read-only: base prices for a set of products + their variants + their modifiers.
internal sealed class CatalogueBasePrices
{
    private readonly Dictionary<Guid, (decimal Price, bool Active)> _products;
    private readonly Dictionary<Guid, (Guid ProductId, decimal Price, bool Active)> _variants;
    private readonly Dictionary<Guid, (Guid ProductId, decimal Adj, bool Active)> _modifiers;
    private readonly Dictionary<Guid, (string Ar, string En)> _names;

    private CatalogueBasePrices(Dictionary<Guid, (decimal, bool)> products, Dictionary<Guid, (Guid, decimal, bool)> variants,
        Dictionary<Guid, (Guid, decimal, bool)> modifiers, Dictionary<Guid, (string, string)> names)
    {
        _products = products; _variants = variants; _modifiers = modifiers; _names = names;
    }

    /// <summary>
    /// Null for any id not loaded here, including variants or modifiers of products outside the
    /// set.
    /// </summary>
    public (string Ar, string En)? NameOf(Guid id) => _names.TryGetValue(id, out var n) ? n : null;

    public static async Task<CatalogueBasePrices> LoadAsync(ITenantDbContext db, IReadOnlyCollection<Guid> productIds, CancellationToken ct)
    {
        // Duplicates are removed so the Contains lists passed to the queries carry each id once.
        var ids = productIds.Distinct().ToList();

        // Products: price, active flag and the flat NameAr/NameEn scalars.
        var products = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Price, p.IsActive, p.NameAr, p.NameEn })
            .ToListAsync(ct);

        // Variants: ONLY those belonging to the gathered products.
        var variants = await db.ProductVariants.AsNoTracking().Where(v => ids.Contains(v.ProductId))
            .Select(v => new { v.Id, v.ProductId, v.Price, v.IsActive, v.NameAr, v.NameEn })
            .ToListAsync(ct);

        // Modifiers: those in the modifier groups of the gathered products.
        var mods = await db.ProductModifiers.AsNoTracking()
            .Join(db.ProductModifierGroups.AsNoTracking().Where(g => ids.Contains(g.ProductId)),
                m => m.ModifierGroupId, g => g.Id,
                (m, g) => new { m.Id, g.ProductId, m.PriceAdjustment, m.IsActive, m.NameAr, m.NameEn })
            .ToListAsync(ct);

        // Product, variant and modifier ids share one name map, so an id appearing in two of the
        // sets makes ToDictionary throw.
        var names = products.Select(p => (p.Id, (p.NameAr, p.NameEn)))
            .Concat(variants.Select(v => (v.Id, (v.NameAr, v.NameEn))))
            .Concat(mods.Select(m => (m.Id, (m.NameAr, m.NameEn))))
            .ToDictionary(x => x.Id, x => x.Item2);

        return new CatalogueBasePrices(
            products.ToDictionary(p => p.Id, p => (p.Price, p.IsActive)),
            variants.ToDictionary(v => v.Id, v => (v.ProductId, v.Price, v.IsActive)),
            mods.ToDictionary(m => m.Id, m => (m.ProductId, m.PriceAdjustment, m.IsActive)),
            names);
    }

    // Resolves one selection into its price; null = unresolvable (product gone, stale variant, stale modifier).
    // The variant is checked against the requested PRODUCT - so "variant from another product" can never be priced.
    public (decimal Price, bool Active)? Of(Guid productId, Guid variantId, Guid modifierId)
    {
        // An unknown product yields null even when the variant or modifier id is loaded.
        if (!_products.TryGetValue(productId, out var p)) return null;
        if (variantId != Guid.Empty)
            return _variants.TryGetValue(variantId, out var v) && v.ProductId == productId ? (v.Price, v.Active && p.Active) : null;
        if (modifierId != Guid.Empty)
            return _modifiers.TryGetValue(modifierId, out var m) && m.ProductId == productId ? (m.Adj, m.Active && p.Active) : null;
        // With both ids empty, the product's own price and flag are returned unchanged.
        return p;
    }
}
