using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;
using Alnerio.Domain.Shifts;
using Alnerio.Domain.Shifts.Aggregates;

namespace Alnerio.Application.Shifts;

/// <summary>
/// The single ruling on which drawer a money posting or a shift movement belongs to — money paid
/// where a drawer is open may land nowhere else, a shift never moves without its own authority, and
/// cash taken where nothing is open is refused.
/// </summary>
public static class ShiftDrawers
{
    /// <summary>
    /// Locks the branch row for the rest of the transaction by rewriting its own shift scope: the
    /// database holds the row lock until COMMIT/ROLLBACK.
    /// Call as the first statement of a transaction, so that no concurrent shift opening or scope change
    /// can slip between the scope read and the drawer resolution.
    /// </summary>
    /// <returns>The scope read under the lock, or branch-wide when the branch was not found.</returns>
    public static async Task<ShiftScope> LockBranchAsync(
        ITenantDbContext db, Guid branchId, CancellationToken ct)
    {
        if (db.Database.CurrentTransaction is null)
        {
            throw new InvalidOperationException(
                "The branch lock is held until the commit; take it inside a transaction.");
        }
        // The scope is rewritten to itself: the write is what takes the row lock.
        var locked = await db.Branches
            .Where(b => b.Id == branchId)
            .ExecuteUpdateAsync(
                s => s.SetProperty(b => b.ShiftScope, b => b.ShiftScope), ct) > 0;
        // ExecuteUpdateAsync returns the affected row count, so zero means no branch row matched
        // and there is nothing to lock or read.
        return locked
            ? await ScopeOfAsync(db, branchId, ct)
            : ShiftScope.Branch;
    }

    /// The branch's scope, read without taking the lock; branch-wide when the branch is not found.
    public static async Task<ShiftScope> ScopeOfAsync(
        ITenantDbContext db, Guid branchId, CancellationToken ct)
    {
        var scope = await db.Branches.AsNoTracking()
            .Where(b => b.Id == branchId)
            .Select(b => (ShiftScope?)b.ShiftScope)
            .FirstOrDefaultAsync(ct);
        // The cast to a nullable scope in the query is what lets a missing branch come back as
        // null here instead of the enum's default value.
        return scope ?? ShiftScope.Branch;
    }

    /// <summary>
    /// The drawer a stamp, sale or refund posts to. A till with a drawer of its own may name no
    /// other drawer; a place without one may name an active drawer till of the branch.
    /// </summary>
    public static async Task<ShiftDrawer> ResolveAsync(
        ITenantDbContext db, ICurrentTenantService tenant, Guid branchId, ShiftScope scope,
        Guid? requestedDrawerTerminalId, CancellationToken ct)
    {
        if (scope == ShiftScope.Branch)
        {
            return ShiftDrawer.BranchWide;
        }
        var own = await OwnDrawerAsync(db, tenant, branchId, ct);
        if (own is not null)
        {
            // A till served by a drawer may repeat its own drawer's id or name none; any other id
            // is refused rather than silently replaced.
            if (requestedDrawerTerminalId is { } named && named != own.Id)
            {
                throw new DomainException(
                        "DRAWER_NOT_THIS_TILL",
                        $"This till's cash goes into '{own.Name}'. A till cannot take money into another till's drawer.")
                    {
                        Details = new { drawer = own.Name },
                    };
            }
            // The last flag is true only when the current terminal is the drawer itself, not a
            // drawerless till sharing it through DrawerTerminalId.
            return new(own.Id, own.Id, own.Name, tenant.TerminalId == own.Id);
        }
        if (requestedDrawerTerminalId is not { } drawerId)
        {
            // Callers receive null despite the non-nullable return type, so any caller of this
            // path must check for null before using the drawer.
            return null!; // a place with no drawer of its own that names none gets none
        }
        var drawer = await DrawerTillsOf(db, branchId)
            .FirstOrDefaultAsync(t => t.Id == drawerId, ct)
            ?? throw new DomainException(
                "TERMINAL_DRAWER_INVALID",
                "The drawer named is not an active till of this branch with its own cash drawer.");
        return new(drawer.Id, drawer.Id, drawer.Name, tenant.TerminalId == drawer.Id);
    }

    /// <summary>
    /// Where a money entry or pay-out lands. A branch-wide place posts to the branch's open shift, if any.
    /// Per till, a place with a drawer of its own posts there; a named drawer must be OPEN; with no
    /// drawer named while drawers are open, the entry is refused unless <paramref name="drawerOptional"/>
    /// (a deposit), in which case it lands in no drawer.
    /// </summary>
    public static async Task<MoneyDrawer> ResolveForMoneyAsync(
        ITenantDbContext db, ICurrentTenantService tenant, Guid branchId,
        Guid? requestedDrawerTerminalId, CancellationToken ct, bool drawerOptional = false)
    {
        var branchScope = await ScopeOfAsync(db, branchId, ct);
        if (branchScope == ShiftScope.Branch)
        {
            // A branch-wide branch may have no open shift; the entry is then posted with a null
            // shift id rather than refused.
            var branchShiftId = await db.Shifts
                .Where(s => s.BranchId == branchId && s.Status == "Open")
                .Select(s => (Guid?)s.Id)
                .FirstOrDefaultAsync(ct);
            return new MoneyDrawer(branchScope, ShiftDrawer.BranchWide, branchShiftId, false, false);
        }
        var own = await OwnDrawerAsync(db, tenant, branchId, ct);
        if (own is not null)
        {
            var drawer = await ResolveAsync(db, tenant, branchId, branchScope, requestedDrawerTerminalId, ct);
            // The shift is looked up by the own drawer's id, not the requested one; ResolveAsync
            // has already thrown if the two differ.
            var shiftId = await OpenShiftOfDrawerAsync(db, branchId, own.Id, ct);
            // The shift id may be null here: a till whose own drawer is closed is still resolved,
            // and EnsureCashCanBeTaken refuses cash for it later.
            return new MoneyDrawer(branchScope, drawer, shiftId, true, false);
        }
        if (requestedDrawerTerminalId is { } drawerTerminalId)
        {
            var drawer = await ResolveAsync(db, tenant, branchId, branchScope, requestedDrawerTerminalId, ct);
            // A named drawer without an open shift is refused at once, unlike a till's own drawer,
            // because the money would land in no shift.
            var shiftId = await OpenShiftOfDrawerAsync(db, branchId, drawerTerminalId, ct)
                ?? throw new DomainException(
                    "DRAWER_NOT_OPEN",
                    $"The drawer of '{drawer.Name}' has no open shift. Choose an open drawer.")
                    {
                        Details = new { drawer = drawer.Name },
                    };
            return new MoneyDrawer(branchScope, drawer, shiftId, false, false);
        }
        // Only open shifts of active drawer tills count; the list is ordered by till name so that
        // the error details list them in a stable order.
        var openDrawers = await (
                from t in DrawerTillsOf(db, branchId)
                join s in db.Shifts.AsNoTracking() on t.Id equals s.DrawerTerminalKey
                where s.BranchId == branchId && s.Status == "Open"
                orderby t.Name
                select new { terminalId = t.Id, name = t.Name })
            .ToListAsync(ct);
        // When no drawer is open at all, the entry is let through with no drawer; cash is then
        // stopped by the Ensure checks through the last flag.
        if (openDrawers.Count > 0 && !drawerOptional)
        {
            throw new DomainException(
                    "DRAWER_REQUIRED",
                    "Shifts in this branch run per till. Choose the open drawer this money goes into.")
                {
                    Details = new { openDrawers },
                };
        }
        var countsHere = await IsActiveTillOfBranchAsync(db, tenant, branchId, ct);
        // The last flag becomes IsTillWithoutDrawer: true only for an active cash till of this
        // branch, so a venue account or foreign terminal is not blocked from taking cash.
        return new MoneyDrawer(branchScope, null, null, false, countsHere);
    }

    /// <summary>
    /// Refuses a cash entry that would land nowhere, in a branch running per till: a till whose own
    /// drawer is not open, or a till that has no drawer of its own to land in.
    /// </summary>
    public static void EnsureCashCanBeTaken(MoneyDrawer drawer, bool isCash)
    {
        // Non-cash tenders, branch-wide branches and entries that already found an open shift need
        // no drawer.
        if (!isCash || drawer.Scope != ShiftScope.Terminal || drawer.ShiftId is not null)
        {
            return;
        }
        if (drawer.IsTillsOwnDrawer)
        {
            throw new DomainException(
                    "CASH_REQUIRES_OPEN_DRAWER",
                    $"This till's drawer has no open shift, so it can't take cash. " +
                    $"Open the shift, or take another tender.")
                {
                    Details = new { drawer = drawer.Drawer?.Name },
                };
        }
        if (drawer.IsTillWithoutDrawer)
        {
            throw new DomainException(
                "CASH_REQUIRES_A_DRAWER",
                "This till has no drawer of its own and no drawer of the branch is open. " +
                "Open a drawer to take cash, or take another tender.");
        }
    }

    /// <summary>
    /// Cash paid back (change in cash, a pay-out) comes out of a drawer — the same rule as taking
    /// cash, and in a branch running per till any cash pay-back with no open drawer is refused.
    /// </summary>
    public static void EnsureCashCanBePaidOut(MoneyDrawer drawer, bool isCash)
    {
        // The taking checks run first so that a till's own closed drawer reports its more specific
        // error; the check below then also covers places that are neither.
        EnsureCashCanBeTaken(drawer, isCash);
        // Unlike taking cash, a pay-out is refused with no open shift even for a venue account,
        // since the cash has to come out of some drawer.
        if (isCash && drawer.Scope == ShiftScope.Terminal && drawer.ShiftId is null)
        {
            throw new DomainException(
                "CASH_REFUND_REQUIRES_DRAWER",
                "Cash paid back comes out of a drawer, and no drawer of this branch is open. " +
                "Open a drawer, or refund by another payment method.");
        }
    }

    /// <summary>
    /// Whether the place is an active till of a branch running per till that has no drawer of its own.
    /// A branch-wide place always answers "no".
    /// </summary>
    public static async Task<bool> IsTillWithoutDrawerAsync(
        ITenantDbContext db, ICurrentTenantService tenant, Guid branchId, CancellationToken ct)
    {
        var branchScope = await ScopeOfAsync(db, branchId, ct);
        // The per-till check comes first so that a branch-wide branch skips both terminal queries.
        var hasNoDrawerOfItsOwn = branchScope == ShiftScope.Terminal
            && await OwnDrawerAsync(db, tenant, branchId, ct) is null;
        return hasNoDrawerOfItsOwn
            && await IsActiveTillOfBranchAsync(db, tenant, branchId, ct);
    }

    /// <summary>
    /// Whether this place is an active cash till of the branch — a venue's account (no
    /// terminal id) and a terminal of another branch are not; the terminal row itself is consulted.
    /// </summary>
    private static async Task<bool> IsActiveTillOfBranchAsync(
        ITenantDbContext db, ICurrentTenantService tenant, Guid branchId, CancellationToken ct)
        => tenant.TerminalId is { } terminalId
            && await db.Terminals.AsNoTracking().AnyAsync(
                t => t.Id == terminalId
                    && t.BranchId == branchId
                    && t.IsActive
                    && t.Kind == "CashTill",
                ct);

    /// <summary>
    /// In a branch running per till, a place served by a drawer may move only that drawer's shift.
    /// Places served by no drawer (a venue's account included) keep the full right.
    /// </summary>
    public static async Task EnsureSessionMayUseShiftAsync(
        ITenantDbContext db, ICurrentTenantService tenant, Shift shift, CancellationToken ct)
    {
        if (shift.Scope != ShiftScope.Terminal)
        {
            return; // a branch-wide shift is everyone's
        }
        var own = await OwnDrawerAsync(db, tenant, shift.BranchId, ct);
        // A place served by no drawer passes, so a venue account or drawerless till may move any
        // per-till shift of the branch.
        if (own is not null && own.Id != shift.DrawerTerminalKey)
        {
            throw new DomainException(
                    "DRAWER_NOT_THIS_TILL",
                    $"This till's cash goes into '{own.Name}'. A till cannot move cash in another till's drawer.")
                {
                    Details = new { drawer = own.Name },
                };
        }
    }

    private static async Task<Guid?> OpenShiftOfDrawerAsync(
        ITenantDbContext db, Guid branchId, Guid drawerKey, CancellationToken ct)
        => await db.Shifts
            .Where(s => s.BranchId == branchId && s.DrawerTerminalKey == drawerKey && s.Status == "Open")
            .Select(s => (Guid?)s.Id)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// The branch's active terminals that have a cash drawer — the only drawers a cash sale may land in.
    /// </summary>
    public static IQueryable<Terminal> DrawerTillsOf(ITenantDbContext db, Guid branchId)
        => db.Terminals.AsNoTracking().Where(t => t.BranchId == branchId && t.IsActive && t.HasDrawer);

    /// <summary>
    /// The drawer serving this place: the place itself when it has a drawer, otherwise the drawer till it
    /// shares through <c>DrawerTerminalId</c>. Null when the place is not an active terminal of the branch
    /// or no drawer serves it.
    /// </summary>
    private static async Task<Terminal?> OwnDrawerAsync(
        ITenantDbContext db, ICurrentTenantService tenant, Guid branchId, CancellationToken ct)
    {
        if (tenant.TerminalId is not { } terminalId)
        {
            return null;
        }
        // Requiring the same branch and IsActive means a terminal moved to another branch or
        // deactivated gets no drawer here.
        var place = await db.Terminals.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == terminalId && t.BranchId == branchId && t.IsActive, ct);
        if (place is null)
        {
            return null;
        }
        if (place.HasDrawer)
        {
            return place;
        }
        // A till that has no drawer of its own and shares none is served by no drawer.
        if (place.DrawerTerminalId is not { } drawerId)
        {
            return null;
        }
        // The shared drawer must itself be an active drawer till of the same branch; otherwise the
        // place counts as having no drawer.
        return await DrawerTillsOf(db, branchId).FirstOrDefaultAsync(t => t.Id == drawerId, ct);
    }
}
