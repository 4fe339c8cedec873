/*
 * Edits a tenant's terminal (name, kind, drawer setup, fullscreen flag and bound printer), saves
 * it and returns a TerminalDto, then passes each changed field's prior value to the audit outcome.
 * Handle checks the name and the new printer first, then opens a transaction if none is active,
 * takes the branch lock and reloads the terminal. Under that lock, ApplyKindAsync and then
 * ApplyDrawerAsync run. Both use EnsureDrawerCanGoAsync to refuse removing a drawer that has an
 * open shift or that other tills use. Audit calls run only after the save and commit succeed.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.Services;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.Identity.Services;
using Alnerio.Application.Shifts;
using Alnerio.Devices.Abstractions;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Shifts;
using Alnerio.Mediation;

namespace Alnerio.Application.Identity.Commands;

public class UpdateTerminalCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    IDeviceHostRegistry hosts,
    IResourceCaps caps,
    IAuditOutcome audit) : IRequestHandler<UpdateTerminalCommand, TerminalDto>
{
    public async Task<TerminalDto> Handle(UpdateTerminalCommand request, CancellationToken ct)
    {
        // The tenant filter makes another tenant's terminal id fail with NotFound, just like an
        // unknown id.
        var terminal = await db.Terminals.FirstOrDefaultAsync(t => t.Id == request.TerminalId && t.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Terminal), request.TerminalId);
        if (!terminal.IsActive) throw new DomainException("TERMINAL_REVOKED", "This terminal has been revoked and can no longer be edited.");

        // A null Name leaves the name as it is.
        var name = request.Name?.Trim();
        if (name is not null)
        {
            // PreviousName is set on the request only when the trimmed name differs by ordinal
            // comparison; the audit step at the end reads it.
            if (!string.Equals(name, terminal.Name, StringComparison.Ordinal))
                request.PreviousName = terminal.Name;
            // Excluding this terminal's own id lets a rename to its current name pass.
            var taken = await db.Terminals.AsNoTracking().AnyAsync(
                t => t.TenantId == tenant.TenantId && t.Id != terminal.Id && t.Name == name, ct);
            if (taken) throw new DomainException("TERMINAL_NAME_TAKEN", $"A terminal named '{name}' already exists for this tenant.") { Details = new { name } };
        }

        var nextKind = request.Kind ?? terminal.Kind;
        // The printer is checked only if the terminal stays or becomes non-PrintHost, the printer
        // is not kept, and a different non-null printer id is given. Example: Kind is null on a
        // CashTill, so nextKind is CashTill and a new printer is checked.
        if (nextKind != "PrintHost" && !request.KeepBoundPrinter && request.BoundPrinterId is { } bound && bound != terminal.BoundPrinterId)
            await TerminalEnrollment.EnsureReceiptPrinterAsync(db, tenant.TenantId, terminal.BranchId, bound, ct);

        // Moving a till between drawer modes is a cash-handover decision taken at the terminal. It is
        // refused while that till's drawer has an open shift, read under the same branch lock that
        // opening a shift takes: a concurrent open cannot slip in between this check and the save.
        await using var txn = db.Database.CurrentTransaction is null
            ? await db.Database.BeginTransactionAsync(ct) : null;

        // Reloading after the lock makes the snapshot and every later check see the committed row,
        // not values read before the lock.
        await ShiftDrawers.LockBranchAsync(db, terminal.BranchId, ct);
        await db.Entry(terminal).ReloadAsync(ct);
        // These old values drive the per-field audit after the save.
        var (oldKind, oldForce, oldPrinter, oldHasDrawer, oldDrawer) = (
            terminal.Kind, terminal.ForceFullscreen, terminal.BoundPrinterId,
            terminal.HasDrawer, terminal.DrawerTerminalId);

        // Kind is applied before the drawer, so the print-host test below sees the new kind.
        await ApplyKindAsync(terminal, request, ct);
        if (terminal.Kind == "PrintHost")
        {
            // Sending HasDrawer false to a print host is allowed; only asking for a drawer or a
            // drawer target is refused.
            if (request.HasDrawer == true || request.DrawerTerminalId is not null)
                throw new DomainException("TERMINAL_DRAWER_INVALID", "A print host has no cash drawer and uses none.");
        }
        else
        {
            await ApplyDrawerAsync(terminal, request, ct);
        }

        if (request.ForceFullscreen is { } force)
            terminal.SetForceFullscreen(force);
        if (name is not null)
            terminal.Rename(name);

        // A print host always ends up with no bound printer, whatever the request says.
        if (terminal.Kind == "PrintHost")
            terminal.BindPrinter(null);
        else if (!request.KeepBoundPrinter)
            terminal.BindPrinter(request.BoundPrinterId);

        await db.SaveChangesAsync(ct);
        // Only a transaction opened here is committed; a transaction the caller already had is
        // left to the caller.
        if (txn is not null) await txn.CommitAsync(ct);

        // Record only the fields this edit actually moved.
        if (oldKind != terminal.Kind) audit.Before("kind", oldKind);
        if (oldForce != terminal.ForceFullscreen) audit.Before("forceFullscreen", oldForce);
        if (oldPrinter != terminal.BoundPrinterId) audit.Before("boundPrinterId", oldPrinter);
        if (oldHasDrawer != terminal.HasDrawer) audit.Before("hasDrawer", oldHasDrawer);
        if (oldDrawer != terminal.DrawerTerminalId) audit.Before("drawerTerminalId", oldDrawer);
        if (request.PreviousName is not null) audit.Before("name", request.PreviousName);
        // A terminal counts as online if LastSeenAt is at or after this cutoff.
        var online = DateTime.UtcNow - TerminalPresence.OnlineWindow;
        return new TerminalDto(
            terminal.Id, terminal.TenantId, terminal.BranchId, terminal.Name, terminal.BoundPrinterId,
            terminal.CreatedAt, terminal.LastSeenAt, terminal.IsActive, terminal.AppVersion,
            terminal.LastSeenAt is { } s && s >= online,
            hosts.GetForTenant(DeviceHostIds.ForTerminal(terminal.Id), tenant.TenantId) is not null,
            terminal.HasDrawer, terminal.DrawerTerminalId, terminal.Kind, terminal.ForceFullscreen);
    }

    private async Task ApplyKindAsync(Terminal terminal, UpdateTerminalCommand request, CancellationToken ct)
    {
        // A missing or unchanged kind returns early, so no slot or drawer checks run.
        if (request.Kind is not { } kind || kind == terminal.Kind) return;
        if (!TerminalKinds.All.Contains(kind))
            throw new DomainException("TERMINAL_KIND_INVALID", "A till is a cash till or a print host.");
        // Becoming a CashTill needs a free slot from the caps. Leaving CashTill with a drawer
        // first needs the drawer to be free.
        if (kind == "CashTill")
            await TerminalEnrollment.EnsureSlotAsync(caps, db, tenant.TenantId, ct);
        else if (terminal.HasDrawer)
            await EnsureDrawerCanGoAsync(terminal, ct);
        terminal.ChangeKind(kind);
    }

    private async Task EnsureDrawerCanGoAsync(Terminal terminal, CancellationToken ct)
    {
        // Matches open terminal-scoped shifts in this branch whose drawer key is this terminal.
        var taken = await db.Shifts.AsNoTracking().AnyAsync(
            s => s.BranchId == terminal.BranchId && (int)s.Scope == (int)ShiftScope.Terminal
                 && s.DrawerTerminalKey == terminal.Id && s.Status == "Open", ct);
        if (taken)
            throw new DomainException("TERMINAL_HAS_OPEN_SHIFT",
                "This till's drawer has an open shift. Close it before taking the drawer away.");

        // Active drawerless tills of the tenant that point at this till. Their names are sorted
        // and returned in the error.
        var askers = await db.Terminals.AsNoTracking()
            .Where(t => t.TenantId == tenant.TenantId && t.IsActive && !t.HasDrawer
                        && t.DrawerTerminalId == terminal.Id)
            .OrderBy(t => t.Name)
            .Select(t => t.Name)
            .ToListAsync(ct);
        if (askers.Count > 0)
            throw new DomainException("TERMINAL_IS_A_DRAWER",
                $"Other tills put their cash in this till's drawer: {string.Join(", ", askers)}. Point them elsewhere first.")
            { Details = new { askers } };
    }

    private async Task ApplyDrawerAsync(Terminal terminal, UpdateTerminalCommand request, CancellationToken ct)
    {
        var hasDrawer = request.HasDrawer ?? terminal.HasDrawer;
        // A till with its own drawer has no drawer target. Otherwise the request's target is used,
        // falling back to the stored one.
        var drawerId = hasDrawer ? null : (request.DrawerTerminalId ?? terminal.DrawerTerminalId);

        // When nothing changes, the step is skipped, so an existing shared-drawer setup is not
        // checked again.
        var changes = hasDrawer != terminal.HasDrawer
                      || drawerId != terminal.DrawerTerminalId;
        if (changes)
        {
            if (terminal.HasDrawer && !hasDrawer)
                await EnsureDrawerCanGoAsync(terminal, ct);
            if (!hasDrawer)
            {
                // A null target or the terminal itself fails. The target must also be an active
                // CashTill of the same tenant and branch with its own drawer.
                var ok = drawerId is { } did && did != terminal.Id
                    && await db.Terminals.AsNoTracking().AnyAsync(
                        t => t.Id == did && t.TenantId == tenant.TenantId && t.BranchId == terminal.BranchId
                             && t.IsActive && t.HasDrawer && t.Kind == "CashTill", ct);
                if (!ok) throw new DomainException("TERMINAL_DRAWER_INVALID",
                    "A till without a drawer must name another active till of its branch that has its own drawer.");
            }
            // Only reached when the checks above pass, so the drawer state is never set to an
            // invalid pairing.
            terminal.SetDrawer(hasDrawer, drawerId);
        }
    }
}
