using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.POS.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Settings;

/// <summary>
/// One-shot conversion of the tender type on existing on-account payment methods. Idempotent.
///
/// An on-account method's tender type is what the shift report buckets its sales by — Credit rather
/// than Cash. Older binaries wrote it as Cash, so every on-account sale was summed into Cash.
///
/// This moves the rows an older binary had already classified. It only ever touches on-account
/// rows whose tender type is not Credit.
/// </summary>
public static class PaymentMethodTenderUpgrader
{
    /// <summary>
    /// This is a bulk update across every payment method in the context, with no tenant filter and
    /// no loaded entities. Rows already set to Credit are excluded, so a second run returns 0. The
    /// return value is the number of rows changed.
    /// </summary>
    public static async Task<int> UpgradeAsync(
        ITenantDbContext db, ILogger logger, CancellationToken ct = default)
    {
        var updated = await db.PaymentMethods
            .Where(p => p.IsOnAccount && p.TenderType != PaymentType.Credit)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.TenderType, PaymentType.Credit), ct);

        // Logs only when rows actually moved, so repeat runs stay silent.
        if (updated > 0)
            logger.LogWarning(
                "PaymentMethodTenderUpgrader: re-classified {Count} on-account payment method(s) " +
                "whose tender type was not Credit (written by an older binary)", updated);

        return updated;
    }
}
