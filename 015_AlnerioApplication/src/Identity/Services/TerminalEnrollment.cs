using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Identity.Services;

/// <summary>
/// Shared between the self-service device code (<c>TerminalPairingService</c>)
/// and the admin path (<c>AdminTerminalEnrollmentService</c>) — one place,
/// one definition of a seat and a credential.
/// </summary>
public static class TerminalEnrollment
{
    /// <summary>Shared with the admin DTO (<c>RegisterTerminalRequest.Name</c>).</summary>
    public const int MaxNameLength = 100;

    /// <summary>
    /// Checked HERE — the only place both enrollment paths funnel through — not
    /// left to the caller, so a future third path (or a handler that simply
    /// forgets) can't bypass it. An online seat is what consumes the paid
    /// terminal CAP; an offline teller (<c>IsOnline: false</c>) is deliberately
    /// outside it, its own budget. A no-op while the sub's plan is unset or the
    /// tenant has no live subscription yet — see <c>ResourceCapGuard</c>.
    /// </summary>
    public static Task EnsureSlotAsync(
        IResourceCaps caps, ITenantDbContext db, Guid tenantId, CancellationToken ct)
        => Common.Services.ResourceCapGuard.EnsureTerminalSlotAsync(caps, db, tenantId, ct);

    /// <summary>
    /// Creates a terminal seat in <paramref name="tenantId"/> and persists it.
    /// The caller has already enforced <see cref="EnsureSlotAsync"/> in the
    /// <b>same</b> transaction — this method deliberately doesn't.
    /// </summary>
    public static async Task<Terminal> CreateAsync(
        ITenantDbContext db, Guid tenantId, Guid branchId,
        string terminalName, Guid? boundPrinterId, Guid? id, CancellationToken ct,
        string kind = "CashTill")
    {
        if (string.IsNullOrWhiteSpace(terminalName))
            throw new DomainException("TERMINAL_NAME_REQUIRED", "Terminal name is required.");

        // Scoped to tenantId as well as branchId, so a branch Id from another tenant gets NotFound
        // instead of a seat.
        if (!await db.Branches
                .AsNoTracking()
                .AnyAsync(b => b.Id == branchId && b.TenantId == tenantId, ct))
            throw new NotFoundException("Branch", branchId);

        // The printer check runs only when a printer is bound. A null binding creates a till
        // without one.
        if (boundPrinterId is { } printerId)
            await EnsureReceiptPrinterAsync(db, tenantId, branchId, printerId, ct);

        // Trimmed after the whitespace check, so the lookup and the stored name both use the
        // trimmed form. " Till 1 " therefore collides with "Till 1".
        var name = terminalName.Trim();

        // Terminal has a unique index on (TenantId, Name) INCLUDING deactivated
        // rows (HasQueryFilter is IsActive && !IsDeleted). So blocking on ANY
        // existing row would 409 a brand-new terminal that just wants the same
        // name as an old, decommissioned one (e.g. "Till 1") — which is the
        // common case for the till fleet. Only an ACTIVE terminal is a genuine
        // conflict; a deactivated row with the name is a tombstone we can
        // reclaim by giving it a unique suffix (keeping it, and any hardware
        // heartbeat history hanging off it, intact).
        var existing = await db.Terminals.IgnoreQueryFilters().FirstOrDefaultAsync(
            t => t.TenantId == tenantId && t.Name == name, ct);
        // Only an active row blocks creation. It throws before anything is tracked or saved, so a
        // conflict changes nothing.
        if (existing is { IsActive: true })
            throw new DomainException(
                "TERMINAL_NAME_TAKEN",
                $"A terminal named '{name}' already exists for this tenant.")
            {
                Details = new { name }
            };
        if (existing is not null)
        {
            // The suffix is the first 8 hex digits of the tombstone's own Id, so it differs from
            // any other tombstone's suffix and leaves the name free for the new row. Example:
            // "Till 1" becomes "Till 1 #3f2a9c01".
            var suffix = " #" + existing.Id.ToString("N")[..8];
            // Trims the base so base plus suffix stays within MaxNameLength: with the 10-character
            // suffix, at most 90 characters of the old name are kept. Math.Max keeps the slice
            // length at least 1.
            var max = Math.Max(1, MaxNameLength - suffix.Length);
            var baseName = existing.Name.Length > max ? existing.Name[..max] : existing.Name;
            // The rename has to happen before the Add below, so both changes go out in one
            // SaveChangesAsync and the new row never meets the old name in the unique index.
            existing.Rename(baseName + suffix);
        }

        var terminal = Terminal.Create(tenantId, branchId, name, boundPrinterId, id);
        // Terminal.Create takes no kind, so a non-default kind is applied afterwards.
        if (kind != "CashTill") terminal.ChangeKind(kind);
        db.Terminals.Add(terminal);
        // This saves in the same call as the tombstone rename. The caller's slot check is expected
        // in the same transaction.
        await db.SaveChangesAsync(ct);
        return terminal;
    }

    /// <summary>
    /// A till's <c>BoundPrinterId</c> is the device the server dispatches a
    /// print JOB to. That must be a physical RECEIPT printer; a label or kitchen
    /// printer would silently accept the job and print it to the wrong device —
    /// so reject it up front, at registration, not at print time. "Receipt" is
    /// the receipt printer type's string value, written as a literal.
    /// </summary>
    public static async Task EnsureReceiptPrinterAsync(
        ITenantDbContext db, Guid tenantId, Guid branchId, Guid printerId, CancellationToken ct)
    {
        // Filtered by tenant, branch and IsActive, so a printer from another branch, or a
        // deactivated one, gets the same NotFound as a missing Id.
        var info = await db.Printers.AsNoTracking()
            .Where(p => p.Id == printerId && p.TenantId == tenantId && p.BranchId == branchId && p.IsActive)
            .Select(p => new { p.PrinterType, p.DisplayNameAr, p.DisplayNameEn })
            .FirstOrDefaultAsync(ct);

        if (info is null) throw new NotFoundException(nameof(Domain.Printing.Entities.Printer), printerId);
        // This is a case-sensitive string comparison against the literal.
        if (info.PrinterType != "Receipt")
            throw new DomainException(
                "TERMINAL_PRINTER_NOT_RECEIPT",
                $"'{info.DisplayNameEn}' is a {info.PrinterType} printer; a till's receipt printer must be a receipt printer.")
            {
                Details = new { printerDisplayNameAr = info.DisplayNameAr, printerDisplayNameEn = info.DisplayNameEn }
            };
    }

    public static PairTerminalResponse Respond(Terminal terminal, IJwtTokenService jwtTokenService)
    {
        // The token carries the bound printer Id and is built from the saved entity, so Respond
        // should be called after CreateAsync has persisted it.
        var token = jwtTokenService.GenerateTerminalRegistrationToken(
            terminal.TenantId,
            terminal.Id,
            terminal.BoundPrinterId);

        return new PairTerminalResponse(new TerminalDto(
            terminal.Id,
            terminal.TenantId,
            terminal.BranchId,
            terminal.Name,
            terminal.BoundPrinterId,
            terminal.CreatedAt,
            terminal.LastSeenAt,
            terminal.IsActive,
            terminal.AppVersion,
            Online: true, // just heard from them — this seat is occupied
            HostConnected: false,
            terminal.HasDrawer,
            terminal.DrawerTerminalId,
            terminal.Kind,
            terminal.ForceFullscreen), token);
    }
}
