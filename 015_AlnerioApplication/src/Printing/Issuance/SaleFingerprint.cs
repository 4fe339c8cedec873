using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// The sale's digest, pinned down. A fingerprint stops a number being minted
/// over two different sales; that only means something if the same sale
/// always hashes the same way, field by field, whichever type is sitting at
/// the domain layer next month. The encoding below is frozen -- a change to
/// how a sale hashes is a new version, never an edit.
/// </summary>
public static class SaleFingerprint
{
    /// <summary>
    /// Raising this without keeping ComputeV1 intact would give an already-issued sale a different
    /// digest; old versions stay callable through Compute.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// An unknown version throws rather than falling back, so a stored digest is never checked
    /// against the wrong encoding.
    /// </summary>
    public static string Compute(int version, SaleProjection sale) => version switch
    {
        1 => ComputeV1(sale),
        _ => throw new ArgumentOutOfRangeException(
            nameof(version), version, "Unknown sale fingerprint version."),
    };

    /// <summary>
    /// Version 1 is the lines, their calculations, the currency, the customer,
    /// and the subtotal, discount, tax and grand total. It is JSON-encoded with
    /// every key sorted ordinally, hashed with SHA-256 and written as lowercase
    /// hex.
    ///
    /// Amounts are fixed-decimal strings with two places: the money has two
    /// decimals, so a third never belongs in a sale -- decimal's `ToString()`
    /// would write "11.1", "11.10", or "11.100" for the same value and hash
    /// all three differently. Rates get four, ids GUIDs without dashes,
    /// an absent customer null. Quantities alone keep three places:
    /// a measured amount has to deduplicate on its own grouping.
    /// </summary>
    public static string ComputeV1(SaleProjection sale)
    {
        // Every list is sorted on the ids' "N" strings with an ordinal comparer, so the domain's
        // collection order never reaches the hash; two calculations sharing a sort order fall back
        // to type id, then id.
        var identity = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["calculations"] = sale.Calculations
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => c.CalculationTypeId.ToString("N"), StringComparer.Ordinal)
                .ThenBy(c => c.Id.ToString("N"), StringComparer.Ordinal)
                .Select(c => Obj(
                    ("amount", Money(c.Amount)),
                    ("rate", c.Rate is { } r ? Fixed(r, 4) : null),
                    ("typeId", Id(c.CalculationTypeId))))
                .ToList(),
            ["currency"] = sale.Currency,
            ["customerId"] = sale.CustomerId is { } customer ? Id(customer) : null,
            ["grandTotal"] = Money(sale.GrandTotal),
            ["lines"] = sale.Lines
                .OrderBy(l => l.Id.ToString("N"), StringComparer.Ordinal)
                .Select(l => Obj(
                    ("customizations", l.Customizations
                        .OrderBy(c => c.RemovedItemId.ToString("N"), StringComparer.Ordinal)
                        .ThenBy(c => c.SubstituteItemId?.ToString("N") ?? string.Empty, StringComparer.Ordinal)
                        .Select(c =>
                            Obj(
                                ("action", c.Action),
                                ("delta", Money(c.Delta)),
                                ("removedItemId", Id(c.RemovedItemId)),
                                ("substituteItemId", c.SubstituteItemId is { } s ? Id(s) : null)))
                        .ToList()),
                    ("discount", Money(l.Discount)),
                    ("isGift", l.IsGift),
                    ("lineTotal", Money(l.LineTotal)),
                    ("modifiers", l.Modifiers
                        .OrderBy(m => m.ModifierId.ToString("N"), StringComparer.Ordinal)
                        .ThenBy(m => m.Name, StringComparer.Ordinal)
                        .Select(m => Obj(
                            ("modifierId", Id(m.ModifierId)),
                            ("name", m.Name),
                            ("price", Money(m.Price))))
                        .ToList()),
                    ("nameAr", l.NameAr),
                    ("nameEn", l.NameEn),
                    ("priceListId", l.PriceListId is { } p ? Id(p) : null),
                    ("productId", Id(l.ProductId)),
                    ("quantity", Fixed(l.Quantity, 3)),
                    ("timedMinutes", l.TimedMinutes),
                    ("timerId", l.TimerId is { } t ? Id(t) : null),
                    ("unitCode", l.UnitCode),
                    ("unitPrice", Money(l.UnitPrice))))
                .ToList(),
            ["subtotal"] = Money(sale.Subtotal),
            ["totalDiscount"] = Money(sale.TotalDiscount),
            ["totalTax"] = Money(sale.TotalTax),
        };

        // Nested objects are sorted dictionaries too, so every level of the JSON comes out in key
        // order; the UTF-8 bytes are hashed directly without a string round trip.
        var json = JsonSerializer.SerializeToUtf8Bytes(identity);
        // SHA-256 gives 32 bytes, so the digest is always 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(json));
    }

    // A sorted tree, so the JSON comes out in key order no matter which order
    // the domain happens to hold its properties in. An anonymous type would
    // serialise in declaration order.
    private static SortedDictionary<string, object?> Obj(params (string Name, object? Value)[] pairs)
    {
        var o = new SortedDictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (name, value) in pairs) o[name] = value;
        return o;
    }

    /// <summary>
    /// "N" is 32 hex digits with no dashes or braces, one spelling per GUID.
    /// </summary>
    private static string Id(Guid id) => id.ToString("N");

    private static string Money(decimal value) => Fixed(value, 2);

    /// <summary>
    /// Rounding happens before formatting so a midpoint goes away from zero: 2.345 becomes "2.35"
    /// and -2.345 becomes "-2.35". The invariant culture keeps the separator a dot whatever the
    /// server's locale.
    /// </summary>
    private static string Fixed(decimal value, int places)
        => Math.Round(value, places, MidpointRounding.AwayFromZero)
            .ToString("F" + places.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
}
