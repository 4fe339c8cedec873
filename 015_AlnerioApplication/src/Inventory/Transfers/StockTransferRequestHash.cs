using System.Globalization;

using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Inventory.Transfers;

/// <summary>
/// The identity of a transfer request: equal hashes mean two clicks of the SAME form.
/// Time-free — a time component would split the fingerprint so finely that no honest
/// retry could ever match, which would make the double-click intent fiction. Two
/// ACCIDENTAL duplicates of one form are thereby collapsed too — that's the deal we
/// chose: rare repeated transfers get blocked, honest retries save from a queued copy.
/// </summary>
public static class StockTransferRequestHash
{
    /// <summary>
    /// Two requests hash alike only when stores, line order and every line field match after
    /// normalizing; line order is kept, so reordering the same lines gives a new hash.
    /// </summary>
    public static string Compute(PostStockTransferCommand request)
    {
        // Ids use "N" format so the hash never depends on the Guid's display form.
        var persisted = new object[]
        {
            request.SourceStoreId.ToString("N"),
            request.DestinationStoreId.ToString("N"),
            request.Lines
                .Select(l => new object?[]
                {
                    l.InventoryItemId.ToString("N"),
                    l.UomId.ToString("N"),
                    (l.Quantity / 1.000000000000000000000000000000000m).ToString(CultureInfo.InvariantCulture),
                    l.BatchStockId?.ToString("N"),
                    (l.SerialNumbers ?? [])
                        .Select(s => s.Trim())
                        // Ordinal keeps "A" and "a" as the two different serials the domain kept.
                        .Order(StringComparer.Ordinal)
                        .ToArray()
                })
                .ToArray()
        };

        // The hash covers the JSON of this array, so renaming nothing but adding, removing or
        // reordering an element changes every fingerprint and breaks matching against stored
        // hashes.
        var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(persisted);
        // Lowercase hex keeps the stored string stable for equality checks.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(json)).ToLowerInvariant();
    }
}
