using Alnerio.Domain.Common;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Procurement.Suppliers;

/// <summary>
/// How a payment that did not come out of the drawer may name the method it was paid with.
/// </summary>
public static class SupplierPaymentMethods
{
    /// <summary>
    /// Prefixes are the readable part of the reason on supplier cash movements.
    /// </summary>
    public const string CashOutPrefix = "دفع لمورد";

    public const string ReturnCashInPrefix = "مرتجع من مورد";
    public const string RefundCashInPrefix = "استرداد من مورد";

    /// <summary>
    /// The longest reason a supplier cash movement carries. Longer reasons are cut here, so a
    /// long supplier name cannot fail a payment the caller otherwise could have made.
    /// </summary>
    public const int ReasonMaxLength = 200;

    public static async Task<PaymentMethod?> ExternalAsync(
        ITenantDbContext db,
        Guid? paymentMethodId,
        CancellationToken ct)
    {
        // A missing id and an empty id are both treated as no method given.
        if (paymentMethodId is not { } id || id == Guid.Empty)
        {
            throw new DomainException(
                "SUPPLIER_PAYMENT_METHOD_REQUIRED",
                "A payment from outside the drawer must say how it was paid.");
        }

        // Looked up by id alone, with no tenant condition of its own.
        var method = await db.PaymentMethods.AsNoTracking()
            .FirstOrDefaultAsync(pm => pm.Id == id, ct);
        if (method is null)
        {
            throw new DomainException("PAYMENT_METHOD_NOT_FOUND", "The payment method does not exist.");
        }

        // An on-account tender records a debt rather than a payment, so it cannot settle a
        // supplier payment made outside the drawer.
        if (method.TenderType == Alnerio.Domain.POS.Enums.PaymentType.Credit)
        {
            throw new DomainException(
                "SUPPLIER_PAYMENT_METHOD_ON_ACCOUNT",
                "An on-account method moves no money; choose how the supplier was actually paid.");
        }

        return method;
    }

    /// <summary>
    /// The reason on a supplier cash-out. Built here rather than at the call site so the remark is
    /// typed once and never reads one way at one site and another at a second site.
    /// </summary>
    /// <remarks>
    /// The name is what identifies the supplier to whoever reads the shift's outflows. The reason
    /// is cut at <see cref="ReasonMaxLength"/>.
    /// </remarks>
    public static string CashOutReason(Supplier supplier, string? documentNumber = null)
    {
        var reason = documentNumber is null
            ? $"{CashOutPrefix}: {supplier.NameAr}"
            : $"{CashOutPrefix}: {supplier.NameAr} — {documentNumber}";
        // The cut is by UTF-16 length and may drop the end of the document number, since it comes
        // last.
        return reason.Length <= ReasonMaxLength ? reason : reason[..ReasonMaxLength];
    }

    /// <summary>
    /// Same shape as <see cref="CashOutReason"/>, cut the same way.
    /// <paramref name="prefix"/> is one of the <c>*CashInPrefix</c> constants.
    /// </summary>
    public static string CashInReason(string prefix, Supplier supplier, string? documentNumber = null)
    {
        // With no document number, the reason ends at the supplier name with no trailing
        // separator.
        var reason = documentNumber is null
            ? $"{prefix}: {supplier.NameAr}"
            : $"{prefix}: {supplier.NameAr} — {documentNumber}";
        return reason.Length <= ReasonMaxLength ? reason : reason[..ReasonMaxLength];
    }
}
