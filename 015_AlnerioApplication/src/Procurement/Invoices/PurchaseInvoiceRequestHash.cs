using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Alnerio.Domain.Common.SharedKernel;

namespace Alnerio.Application.Procurement.Invoices;

/// <summary>
/// Deterministic wire-identity for a purchase invoice posting, computed
/// from the caller-asserted business values of the request.
///
/// The positional material serializes as a JSON array (nulls stay JSON
/// null, distinct from an empty string), encodes as UTF-8, and
/// SHA-256-hashes to lower-case hex.
/// </summary>
public static class PurchaseInvoiceRequestHash
{
    /// <summary>V2 — includes the resolved store id.</summary>
    public static string Compute(PostPurchaseInvoiceCommand request, Guid resolvedStoreId) =>
        Hash(request, resolvedStoreId);

    /// <summary>V1 — the material without the store id.</summary>
    public static string ComputeV1(PostPurchaseInvoiceCommand request) =>
        Hash(request, null);

    /// <summary>
    /// Both variants share this body and differ only in the store id slotted after the branch, so
    /// any change to the order or shape of the material changes every stored fingerprint.
    /// </summary>
    private static string Hash(PostPurchaseInvoiceCommand request, Guid? resolvedStoreId)
    {
        var paidNowPiasters = Piasters.From(request.PaidNow);
        // A payment selection without a paid amount is ignored.
        var paymentSource = paidNowPiasters > 0L ? request.PaymentSource : null;
        // The method id counts only when something is paid now and the source is not "Drawer";
        // otherwise it hashes as null.
        var paymentMethodId =
            paidNowPiasters > 0L && paymentSource != "Drawer"
                ? request.PaymentMethodId
                : null;

        // Lines keep the caller's order, so the same lines sent in a different order give a
        // different hash.
        var lines = request.Lines.Select(Line).ToArray();

        // Positional material: disambiguation is by position (nulls
        // encode as JSON null), never by a separator inside a value.
        var material = resolvedStoreId is { } storeId
            ? new object[]
            {
                Id(request.SupplierId),
                Id(request.BranchId),
                Id(storeId),
            }.Concat(Body()).ToArray()
            : new object[]
            {
                Id(request.SupplierId),
                Id(request.BranchId),
            }.Concat(Body()).ToArray();

        // A local function, so each variant's array builds it freshly after its own id prefix.
        object[] Body() =>
        [
            Id(request.PurchaseOrderId),
            Clean(request.SupplierInvoiceNumber),
            Day(request.SupplierInvoiceDate),
            Dec(request.InvoiceDiscount),
            Dec(request.VatAmount),
            // PaidNow enters as its exact piaster count.
            paidNowPiasters.ToString(CultureInfo.InvariantCulture),
            paymentSource,
            Id(paymentMethodId),
            lines,
        ];

        // Serializing an object array writes each element by its runtime type, so the line arrays
        // nest as JSON arrays.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(material);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    private static object[] Line(PurchaseInvoiceLineInput line) =>
    [
        Id(line.InventoryItemId),
        Id(line.UomId),
        Dec(line.Quantity),
        Dec(line.BonusQuantity),
        Dec(line.UnitPrice),
        Dec(line.LineDiscount),
        Clean(line.BatchNumber),
        Day(line.ExpiryDate),
        Id(line.PurchaseOrderLineId),
        // Serials are trimmed and sorted ordinally, so their order never matters.
        (line.SerialNumbers ?? [])
            .Select(s => s.Trim())
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToArray(),
    ];

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens; a null id stays null.
    /// </summary>
    private static string? Id(Guid? id) => id?.ToString("N");

    // Dividing by a scaled one strips trailing zeros, so 1.50 and 1.5 hash alike.
    private static string Dec(decimal value) =>
        (value / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture);

    private static string? Day(DateTime? value)
    {
        // A null date maps to JSON null, never to a default day.
        if (value is not { } day) return null;
        // The calendar day only — time-of-day never enters.
        return day.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Whitespace-only text hashes the same as a missing value.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
