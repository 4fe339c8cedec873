/*
 * Enforces per-tenant limits on active users, terminals and printers. Each method reads one cap
 * from IResourceCaps and returns at once when that cap is null. Otherwise it counts the tenant's
 * active rows with a no-tracking query and throws ResourceCapExceededException once the count has
 * reached the cap. The three methods are independent and share no state.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Printing.Entities;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics.CodeAnalysis;

namespace Alnerio.Application.Common.Services;

[ExcludeFromCodeCoverage]
public static class ResourceCapGuard
{
    public static async Task EnsureUserSlotAsync(IResourceCaps caps, ITenantDbContext db, Guid tenantId, CancellationToken ct)
    {
        var cap = caps.UserCap;
        if (cap is null) return;
        var current = await db.UserProfiles.AsNoTracking()
            .CountAsync(u => u.TenantId == tenantId && u.IsActive, ct);
        // Uses >= so the check fails as soon as every slot is taken: with a cap of 3 and 3 active
        // users, the call throws, and a cap of 0 makes every call throw.
        if (current >= cap.Value)
            throw new ResourceCapExceededException("USER_CAP_EXCEEDED", "users", cap.Value, current,
                $"Your plan permits {cap} active user(s); {current} already exist. Deactivate one or upgrade the plan.");
    }

    public static async Task EnsureTerminalSlotAsync(IResourceCaps caps, ITenantDbContext db, Guid tenantId, CancellationToken ct)
    {
        var cap = caps.TerminalCap;
        if (cap is null) return;
        var current = await db.Terminals.AsNoTracking()
            .CountAsync(t => t.TenantId == tenantId && t.IsActive && t.Kind == "CashTill", ct);
        if (current >= cap.Value)
            throw new ResourceCapExceededException("TERMINAL_CAP_EXCEEDED", "terminals", cap.Value, current,
                $"Your license permits {cap} active terminal(s); {current} already paired. Revoke one or upgrade the plan.");
    }

    public static async Task EnsurePrinterSlotAsync(IResourceCaps caps, ITenantDbContext db, Guid tenantId, CancellationToken ct)
    {
        var cap = caps.PrinterCap;
        if (cap is null) return;
        var current = await db.Printers.AsNoTracking()
            .CountAsync(p => p.TenantId == tenantId && p.IsActive, ct);
        if (current >= cap.Value)
            throw new ResourceCapExceededException("PRINTER_CAP_EXCEEDED", "printers", cap.Value, current,
                $"Your plan permits {cap} active printer(s); {current} already configured. Deactivate one or upgrade the plan.");
    }
}
