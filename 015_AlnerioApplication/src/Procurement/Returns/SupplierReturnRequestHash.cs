using System.Security.Cryptography;
using System.Text.Json;
using Alnerio.Domain.Common.SharedKernel;

namespace Alnerio.Application.Procurement.Returns;

/// <summary>
/// Fingerprints a supplier return so an <c>Idempotency-Key</c> retry that reposts different lines is
/// caught rather than replayed. A return posted once can never be posted twice.
/// </summary>
public static class SupplierReturnRequestHash
{
    /// <summary>
    /// The fingerprint for a return against a supply point. Pins the <i>resolved</i> store so a
    /// bare supplier resolving to a different point on a retry reposts as different, not replayed.
    /// </summary>
    public static string Compute(PostSupplierReturnCommand request, Guid resolvedStoreId)
        => Hash(request, resolvedStoreId);

    /// <summary>
    /// The body-only fingerprint, with no resolved-store component. Retained as the compatibility
    /// fallback verify-compare recognises, so a key posted before the store was pinned still replays.
    /// </summary>
    public static string ComputeV1(PostSupplierReturnCommand request) => Hash(request, null);

    // The resolved-store component is inserted after the supplier and branch only when present, so the
    // v1 path reproduces the old hash exactly.
    private static string Hash(PostSupplierReturnCommand request, Guid? resolvedStoreId)
    {
        // The body's order is part of the fingerprint: reordering, adding or removing a field
        // changes every hash, so stored keys would stop replaying.
        object[] body =
        [
            Guid(request.PurchaseInvoiceId),
            request.Reason,
            Dec(request.DiscountAmount),
            Dec(request.VatAmount),
            Piasters.From(request.RefundNow).ToString(System.Globalization.CultureInfo.InvariantCulture),
            request.RefundSource,
            Guid(request.RefundMethodId),
            Clean(request.CreditNoteReference),
            request.CreditNoteDate?.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            request.Lines.Select(Line).ToArray()
        ];

        // The v1 form omits the store slot entirely rather than writing null, since a null entry
        // would still shift the serialized array.
        object[] full = resolvedStoreId is null
            ? [Guid(request.SupplierId), Guid(request.BranchId), .. body]
            : [Guid(request.SupplierId), Guid(request.BranchId), Guid(resolvedStoreId.Value), .. body];

        // Nulls serialize as JSON null, so an absent optional field and a blank one hash the same
        // only where Clean has folded them together.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(full);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    // A line is every field that changes the adjustment.
    private static object[] Line(SupplierReturnLineInput line)
        => [
            Guid(line.InventoryItemId),
            Guid(line.UomId),
            Dec(line.Quantity),
            Dec(line.UnitPrice),
            line.PricePreset,
            Guid(line.PurchaseInvoiceLineId),
            Guid(line.BatchStockId),
            (line.SerialNumbers ?? []).Select(s => s.Trim()).OrderBy(s => s, StringComparer.Ordinal).ToArray()
        ];

    /// <summary>
    /// The "N" format gives 32 lowercase hex digits with no hyphens, so the same id always
    /// serializes identically.
    /// </summary>
    private static string? Guid(Guid? id) => id?.ToString("N");

    /// <summary>
    /// Dividing by 1 with 28 zero places normalizes the decimal's scale, so 1.5 and 1.50 hash
    /// alike; null passes through as null.
    /// </summary>
    private static string? Dec(decimal? value) => (value / 1.0000000000000000000000000000m)?.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Whitespace-only and empty strings become null, and surrounding spaces are dropped, so
    /// trivial edits to the reference do not change the hash.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
