/*
 * Moves a tenant's active server-hosted printers onto one physical till. The handler first rejects
 * a till that is missing, inactive, or is the server machine's own till. It then picks the
 * printers whose host resolves to "server" and collects the connection targets the till's device
 * snapshots report. RefusalFor judges each printer against those targets. Accepted printers get
 * the till's host id, their pending jobs are retargeted in one bulk update, and SaveChangesAsync
 * then saves the printer changes.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.Services;
using Alnerio.Application.Printing;
using Alnerio.Domain.Common;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Enums;
using Alnerio.Devices.Abstractions;
using Alnerio.Mediation;
using Alnerio.Printing.Transport;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Devices.Commands;

// ── DTOs ────────────────────────────────────────────────────────────────────

/// <summary>
/// Move every server printer onto a till whose Devices host can drive it.
/// A printer that cannot be moved stays where it is and is reported with its reason.
/// </summary>
public sealed record MoveServerPrintersToTillCommand(Guid TerminalId)
    : IRequest<ServerPrintersMoveResultDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// The caller must hold this permission before the handler runs.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";

    public IReadOnlyList<MovedPrinterDto> Moved { get; set; }
    public IReadOnlyList<RefusedPrinterDto> Refused { get; set; }
}

public sealed record ServerPrintersMoveResultDto(
    Guid TerminalId,
    string TerminalName,
    IReadOnlyList<MovedPrinterDto> Moved,
    IReadOnlyList<RefusedPrinterDto> Refused);

public sealed record MovedPrinterDto(Guid PrinterId, string DisplayNameAr, string DisplayNameEn);

/// <summary>
/// Why a printer could NOT be moved. Every reason is a precondition, not an error: the printer
/// stays exactly where it is.
/// </summary>
public sealed record RefusedPrinterDto(
    Guid PrinterId,
    string DisplayNameAr,
    string DisplayNameEn,
    string Reason);

// ── Handler ─────────────────────────────────────────────────────────────────

public sealed class MoveServerPrintersToTillCommandHandler
    : IRequestHandler<MoveServerPrintersToTillCommand, ServerPrintersMoveResultDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly IServerMachine _serverMachine;
    private readonly ILogger<MoveServerPrintersToTillCommandHandler> _logger;

    public MoveServerPrintersToTillCommandHandler(
        ITenantDbContext db,
        ICurrentTenantService tenant,
        IServerMachine serverMachine,
        ILogger<MoveServerPrintersToTillCommandHandler> logger)
    {
        _db = db;
        _tenant = tenant;
        _serverMachine = serverMachine;
        _logger = logger;
    }

    public async Task<ServerPrintersMoveResultDto> Handle(
        MoveServerPrintersToTillCommand request, CancellationToken ct)
    {
        // The tenant filter makes a terminal id from another tenant behave as not found.
        var till = await _db.Terminals
            .FirstOrDefaultAsync(t => t.Id == request.TerminalId && t.TenantId == _tenant.TenantId, ct);

        // The server-till lookup only runs for an existing, active till, because of
        // short-circuiting; a till that is the server machine's own till is refused, since its
        // printers would still be on the server.
        if (till is null || !till.IsActive ||
            (await ServerMachineTill.FindAsync(_db, _tenant.TenantId, _serverMachine.MachineKey, ct))?.Id == till.Id)
            throw new DomainException(
                "TERMINAL_NOT_FOUND", "العميل غير موجود — ليس جهازاً فعلياً");

        // Moved printers, their pending jobs and the snapshot query are all keyed on this host id.
        var tillHost = DeviceHostIds.ForTerminal(till.Id);

        var moved = new List<MovedPrinterDto>();
        var refused = new List<RefusedPrinterDto>();

        // Only the printers that are actually on the server.
        var candidates = (await _db.Printers
                .Where(p => p.IsActive && p.TenantId == _tenant.TenantId)
                .ToListAsync(ct))
            .Where(p => DeviceHostIds.ForPrinter(p.ScopedToServer ? null : p.HostId) == "server")
            .OrderBy(p => p.Name)
            .ToList();

        var snapshots = await _db.DeviceSnapshots.AsNoTracking()
            .Where(s => s.HostId == tillHost && s.TenantId == _tenant.TenantId)
            .ToListAsync(ct);

        // No snapshot from the till means the till has told us nothing yet.
        HashSet<string>? tillSees = null;
        // tillSees stays null rather than empty when there are no snapshots, so RefusalFor can
        // tell "never reported" apart from "reported but not seen".
        if (snapshots.Count > 0)
        {
            tillSees = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var snapshot in snapshots)
            {
                // A null deserialisation counts as an empty list, and blank targets are skipped;
                // the rest are trimmed to match how RefusalFor trims the printer's locator.
                foreach (var device in System.Text.Json.JsonSerializer.Deserialize<List<DiscoveredDevice>>(snapshot.DiscoveredJson) ?? [])
                    if (!string.IsNullOrWhiteSpace(device.ConnectionTarget))
                        tillSees.Add(device.ConnectionTarget.Trim());
            }
        }

        foreach (var printer in candidates)
        {
            var reason = RefusalFor(printer, tillSees);

            if (reason is not null)
            {
                refused.Add(new(printer.Id, printer.DisplayNameAr, printer.DisplayNameEn, reason));
                continue;
            }

            // Only the host changes: the printer's kind and target are passed back unchanged, with
            // the leading flag set to false.
            printer.ConfigureConnection(false, printer.ConnectionKind, printer.ConnectionTarget, tillHost);
            moved.Add(new MovedPrinterDto(printer.Id, printer.DisplayNameAr, printer.DisplayNameEn));
        }

        // Skipping this when nothing moved avoids a statement with an empty id list.
        if (moved.Count > 0)
        {
            var movedIds = moved.Select(m => m.PrinterId).ToArray();

            // ExecuteUpdateAsync sends one statement straight to the database, outside the change
            // tracker, so the Queued and Sent jobs of moved printers point at the till before the
            // printer changes are saved below; jobs in other states keep their old terminal.
            await _db.PrintJobs
                .Where(j => movedIds.Contains(j.PrinterId) &&
                            (j.Status == PrintJobStatuses.Queued || j.Status == PrintJobStatuses.Sent))
                .ExecuteUpdateAsync(s => s.SetProperty(j => j.TerminalId, tillHost), ct);
        }

        await _db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Printers moved to {Till}: {Moved} moved, {Refused} refused",
            till.Name, moved.Count, refused.Count);

        return new ServerPrintersMoveResultDto(till.Id, till.Name, moved, refused);
    }

    /// <summary>
    /// Why (if at all) this printer may NOT be taken off the server right now.
    /// </summary>
    private static string? RefusalFor(
        Printer printer,
        IReadOnlySet<string>? tillSees)
    {
        // Local-mode printers move with no target or discovery check.
        if (printer.PrintMode == PrintMode.Local)
        {
            return null;
        }

        // A null target becomes empty, and trimming lets a padded target match the trimmed entries
        // in tillSees.
        var locator = printer.ConnectionTarget?.Trim() ?? string.Empty;

        if (locator.Length == 0)
        {
            return "NoTarget";
        }

        // USB printers skip the discovery check and move as long as they have a target.
        if (printer.ConnectionKind == DeviceConnectionKind.Usb)
        {
            return null;
        }

        // A till with no snapshots cannot confirm that it sees the device.
        if (tillSees is null)
        {
            return "TillNotReported";
        }

        // Matching ignores case, so a target "Lan-Printer" that the till reports as "LAN-PRINTER"
        // still moves.
        return tillSees.Contains(locator)
            ? null
            : "NotDiscoveredOnTill";
    }
}
