using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Domain.Printing.Enums;
using Alnerio.Devices.Abstractions;
using Alnerio.Mediation;
using Alnerio.Printing.Transport;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Commands;

/// <summary>
/// Update an existing printer's configuration (type, capabilities) and
/// device transport. <c>IsDefault</c> here is an explicit set/unset flag
/// (single-select per tenant).
/// </summary>
public record UpdatePrinterCommand(
    Guid Id,
    string Name,
    string DisplayNameAr,
    string DisplayNameEn,
    string PrinterType,
    int PaperWidth,
    bool HasCutter,
    bool HasCashDrawer,
    string? HostId,
    string ConnectionKind,
    string? ConnectionTarget,
    string PrintMode,
    bool IsActive,
    bool? IsDefault = null,
    string? DrawerKickPolicy = null)
    : IRequest<PrinterDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    // Changing printer config requires the settings management permission.
    string IRequirePermission.RequiredPermission => "settings:manage";
    /// <summary>
    /// Requests are also gated on the tenant having the Printing feature.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Printing";
}

/// <summary>
/// Applies a full replacement of the printer's config. Every field except IsDefault and
/// DrawerKickPolicy is overwritten on each call.
/// </summary>
public class UpdatePrinterCommandHandler
    : IRequestHandler<UpdatePrinterCommand, PrinterDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IResourceCaps _caps;
    private readonly IRoutingCollisionDetector _collisions;
    private readonly ILogger<UpdatePrinterCommandHandler> _logger;

    public UpdatePrinterCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IResourceCaps caps,
        IRoutingCollisionDetector collisions,
        ILogger<UpdatePrinterCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _caps = caps;
        _collisions = collisions;
        _logger = logger;
    }

    public async Task<PrinterDto> Handle(UpdatePrinterCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Updating printer {PrinterId} for tenant {TenantId}",
            request.Id,
            _tenant.TenantId);

        // Filtering by tenant means another tenant's printer id yields NotFound, the same as an id
        // that does not exist.
        var printer = await _db.Printers.FirstOrDefaultAsync(
            p => p.Id == request.Id && p.TenantId == _tenant.TenantId,
            ct);

        if (printer is null)
            throw new NotFoundException("Printer", request.Id);

        // Reactivating an inactive printer counts against the plan cap
        // exactly like creating one. No-op when already active or when the
        // update doesn't activate it.
        if (!printer.IsActive && request.IsActive)
            await ResourceCapGuard.EnsurePrinterSlotAsync(_caps, _db, _tenant.TenantId, ct);

        // Name uniqueness is per branch — check the printer's own
        // branch, skipping itself (renaming to its current name is fine).
        await PrinterNames.EnsureFreeAsync(
            _db, _tenant.TenantId, printer.BranchId, request.Name, printer.Id, ct);

        // An unparseable print mode silently falls back to File instead of failing.
        // Enum.TryParse here is case-sensitive and also accepts numeric strings.
        var printMode = System.Enum.TryParse<PrintMode>(request.PrintMode, out var mode)
            ? mode : PrintMode.File;
        // Detect a printer type change before the config is overwritten.
        var printerTypeChanged = !string.Equals(printer.PrinterType, request.PrinterType, StringComparison.Ordinal);
        printer.UpdateConfig(
            request.Name,
            request.DisplayNameAr,
            request.DisplayNameEn,
            request.PrinterType,
            request.PaperWidth,
            request.HasCutter,
            request.HasCashDrawer,
            request.HostId,
            request.IsActive,
            printMode);

        // Update device transport.
        var kind = System.Enum.TryParse<Alnerio.Devices.Abstractions.DeviceConnectionKind>(request.ConnectionKind, out var k)
            ? k : Alnerio.Devices.Abstractions.DeviceConnectionKind.Usb;
        // An unparseable connection kind falls back to Usb, and a null target is stored as an
        // empty string. The connection is rewritten on every update, even when the caller sends
        // the same values.
        printer.ConfigureConnection(false, kind, request.ConnectionTarget ?? string.Empty, request.HostId);

        // Explicit set/unset (single-select) — only when the caller supplies it.
        if (request.IsDefault is bool makeDefault) printer.SetDefault(makeDefault);
        // A null policy leaves the stored drawer kick policy unchanged rather than resetting it.
        if (request.DrawerKickPolicy is { } kickPolicy) printer.SetDrawerKickPolicy(kickPolicy);

        // Single-select default: when this printer is default and the caller
        // set the flag or the printer type changed, clear the other printers.
        if (printer.IsDefault && (request.IsDefault == true || printerTypeChanged))
        {
            // Runs before the save so the unset on other printers joins the same change set as
            // this printer's update.
            await PrinterDefaults.ClearOthersAsync(_db, _tenant.TenantId, printer, ct);
        }

        // Only name collisions are translated; any other DbUpdateException propagates unchanged.
        try
        {
            // Single save: the config, connection, default flag and the clearing of other defaults
            // commit together, so a failure never leaves two defaults or a half-applied update.
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (_collisions.IsPrinterNameCollision(ex))
        {
            // Concurrent edit raced past the pre-check above; the unique index
            // is the authoritative guarantee.
            throw PrinterNames.Taken(request.Name.Trim());
        }

        _logger.LogInformation(
            "Printer {PrinterId} updated successfully",
            printer.Id);

        // Mapped with this tenant's routing targets so the settings printer list
        // renders the same "Location" column as the setup wizard.
        var usability = await PrinterUsability.LoadAsync(_db, _tenant.TenantId, ct);
        return PrinterDtoMapping.ToDto(printer, usability);
    }
}
