using System.Security.Cryptography;
using System.Text.Json;

namespace Alnerio.Application.Procurement.Suppliers;

/// <summary>
/// Fingerprints a supplier refund so an <c>Idempotency-Key</c> reused on a different refund is
/// refused rather than replayed. The booked entry and the incoming request hash alike when the
/// branch, amount (piasters), source, method, reference and notes agree.
/// </summary>
public static class SupplierRefundRequestHash
{
    public static string Of(Guid branchId, long amountPiasters, string? source, Guid? paymentMethodId,
        string? reference, string? notes)
    {
        object?[] body =
        [
            branchId.ToString("N"),
            amountPiasters,
            source,
            paymentMethodId?.ToString("N"),
            Clean(reference),
            Clean(notes)
        ];
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    // Blank and absent fold together, as the stored entry keeps no whitespace-only text.
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
