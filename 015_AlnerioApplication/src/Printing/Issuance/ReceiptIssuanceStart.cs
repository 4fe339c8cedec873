using Alnerio.Application.Common;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>One-way per-tenant issuance switch (§Issuance). NULL = unset.</summary>
public static class ReceiptIssuanceStart
{
    private static readonly TestHook<Func<Exception>> FailHook = new();

    internal static Func<Exception> FailNextForTests
    {
        get => FailHook.Value;
        set => FailHook.Value = value;
    }

    /// <summary>Ensure stamps ReceiptIssuanceSince = now UTC iff unset (one-way, atomic). Returns true if the tenant has no metadata row or issuance was already switched; otherwise true iff the stamp is now set, false if setting it failed.</summary>
    public static async Task<bool> EnsureAsync(ITenantDbContext db, Guid tenantId, TimeProvider clock, CancellationToken ct)
    {
        // A tenant with no metadata row counts as switched, so a missing row never blocks
        // printing.
        var row = await db.TenantMetadata.AsNoTracking().Where(m => m.TenantId == tenantId).Select(m => new { m.ReceiptIssuanceSince }).FirstOrDefaultAsync(ct);
        if (row == null || row.ReceiptIssuanceSince.HasValue)
        {
            return true;
        }
        try
        {
            // Take consumes the hook, so an injected failure applies to one call only.
            Func<Exception>? f = FailHook.Take();
            if (f != null)
            {
                throw f();
            }
            DateTime now = clock.GetUtcNow().UtcDateTime;
            // The null filter makes the update one-way: a concurrent caller that stamped first
            // keeps its time and this update touches zero rows.
            _ = await db.TenantMetadata.Where(m => m.TenantId == tenantId && m.ReceiptIssuanceSince == null).ExecuteUpdateAsync(s => s.SetProperty(m => m.ReceiptIssuanceSince, (DateTime?)now), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
        // Re-read instead of trusting the affected-row count, since zero rows also means another
        // caller set the stamp.
        return await db.TenantMetadata.AsNoTracking().AnyAsync(m => m.TenantId == tenantId && m.ReceiptIssuanceSince != null, ct);
    }

    public static Task<DateTime?> GetAsync(ITenantDbContext db, Guid tenantId, CancellationToken ct) => db.TenantMetadata.AsNoTracking().Where(m => m.TenantId == tenantId).Select(m => m.ReceiptIssuanceSince).FirstOrDefaultAsync(ct);
}
