/*
 * Creates a printer for the current tenant and returns it as a DTO. The handler checks the
 * tenant's printer allowance and the branch's names, parses connection kind and print mode, and
 * builds the entity. For a default printer it clears the flag on the others before the single
 * save. A database name collision at save time becomes the same name-taken error as the early
 * check.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Devices.Abstractions;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using FluentValidation;
using Alnerio.Mediation;
using Alnerio.Printing.Transport;

namespace Alnerio.Application.Printing.Commands;

public record CreatePrinterCommand(
    string Name,
    string DisplayNameAr,
    string DisplayNameEn,
    Guid BranchId,
    string PrinterType,
    int PaperWidth,
    bool HasCutter,
    bool HasCashDrawer,
    string HostId,
    string ConnectionKind,
    string ConnectionTarget,
    string PrintMode,
    bool IsDefault = false,
    string? DrawerKickPolicy = null) : IRequest<PrinterDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Explicit interface properties are computed with no backing field, so neither value joins the
    /// record's positional members or its value equality.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";

    string IRequireFeature.RequiredFeature => "Printing";
}

public class CreatePrinterCommandHandler : IRequestHandler<CreatePrinterCommand, PrinterDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IResourceCaps _caps;
    private readonly IRoutingCollisionDetector _collisions;
    private readonly ILogger<CreatePrinterCommandHandler> _logger;

    public CreatePrinterCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IResourceCaps caps,
        IRoutingCollisionDetector collisions,
        ILogger<CreatePrinterCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _caps = caps;
        _collisions = collisions;
        _logger = logger;
    }

    public async Task<PrinterDto> Handle(CreatePrinterCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Creating printer {Name} for tenant {TenantId}",
            request.Name, _tenant.TenantId);

        // This runs before the name check and any write, so a tenant already at its printer limit
        // is refused without reading the branch's names.
        await ResourceCapGuard.EnsurePrinterSlotAsync(_caps, _db, _tenant.TenantId, ct);

        // Two printers may not claim one device name in a branch; the unique
        // index is the race backstop.
        await PrinterNames.EnsureFreeAsync(_db, _tenant.TenantId, request.BranchId, request.Name, null, ct);

        // Enum.TryParse is case-sensitive here and also accepts numeric text. A null or unknown
        // value yields default(DeviceConnectionKind), the value zero.
        var connectionKind = Enum.TryParse<DeviceConnectionKind>(request.ConnectionKind, out var parsedKind)
            ? parsedKind
            : default;
        // An unrecognised print mode falls back to Driver, so the validator's File and queue target
        // rules can apply to a mode the printer never actually receives.
        var printMode = Enum.TryParse<PrintMode>(request.PrintMode, out var parsedMode)
            ? parsedMode
            : PrintMode.Driver;

        // A null ConnectionTarget is stored as an empty string, not null.
        var printer = Printer.Create(
            _tenant.TenantId, request.BranchId, request.Name, request.DisplayNameAr,
            request.DisplayNameEn, request.PrinterType, request.PaperWidth,
            request.HasCutter, request.HasCashDrawer, request.HostId,
            request.IsDefault, false, connectionKind, request.ConnectionTarget ?? string.Empty,
            printMode, null);

        // Only a supplied policy is applied; null keeps whatever Printer.Create set.
        if (request.DrawerKickPolicy is { } drawerKickPolicy)
        {
            printer.SetDrawerKickPolicy(drawerKickPolicy);
        }

        if (request.IsDefault)
        {
            // This runs before the new printer is added to the context, ahead of the one
            // SaveChangesAsync below.
            await PrinterDefaults.ClearOthersAsync(_db, _tenant.TenantId, printer, ct);
        }

        _db.Printers.Add(printer);
        try
        {
            // The filter turns only exceptions the detector recognises as printer-name collisions
            // into the name-taken error; every other database failure propagates unchanged.
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (_collisions.IsPrinterNameCollision(ex))
        {
            // Race backstop: a concurrent create claimed the name first.
            throw PrinterNames.Taken(request.Name.Trim());
        }

        _logger.LogInformation("Printer {PrinterId} created with name {Name}", printer.Id, printer.Name);

        // Usability data is loaded for the whole tenant after the save and handed to the mapper.
        var discovered = await PrinterUsability.LoadAsync(_db, _tenant.TenantId, ct);
        return PrinterDtoMapping.ToDto(printer, discovered);
    }
}
