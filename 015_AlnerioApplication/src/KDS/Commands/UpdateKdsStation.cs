/*
 * Updates one of the current tenant's KDS stations. The handler loads the station by id within the
 * tenant, applies the edited settings, then deactivates or activates it if asked. If the station
 * is the default, it clears the default flag on the others, then saves and returns the station as
 * a DTO. The validator checks the id, both names and the sort order. The command names the
 * permission and feature it needs through its interfaces.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.KDS.Entities;
using Alnerio.Domain.KDS.Enums;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.KDS.Commands;

/// <summary>Updates a tenant-level KDS station. <c>IsActive</c> is an optional flag:
/// false deactivates the station (refused while it has active tickets), true activates it.</summary>
public record UpdateKdsStationCommand(Guid Id, string Name, string NameAr, int SortOrder, bool IsDefault,
    string TimingThresholds, string DisplayConfig, string AlertConfig,
    int? AutoBumpMinutes = null, bool? IsActive = null)
    : IRequest<KdsStationDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Explicit interface members keep these strings off the record's public properties while still
    /// exposing them through the interfaces.
    /// </summary>
    string IRequirePermission.RequiredPermission => "kds:manage";
    string IRequireFeature.RequiredFeature => "KitchenDisplay";
}

public class UpdateKdsStationCommandHandler : IRequestHandler<UpdateKdsStationCommand, KdsStationDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<UpdateKdsStationCommandHandler> _logger;

    public UpdateKdsStationCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<UpdateKdsStationCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<KdsStationDto> Handle(UpdateKdsStationCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Updating KDS station {StationId} for tenant {TenantId}",
            request.Id, _tenant.TenantId);

        // The tenant condition in the query means a station id from another tenant gives
        // NotFoundException, just as an unknown id does.
        var station = await _db.KdsStations
            .FirstOrDefaultAsync(s => s.Id == request.Id && s.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(KdsStation), request.Id);

        // Settings are applied before the activation checks. If the guard below throws,
        // SaveChangesAsync is never reached, so these edits are not saved.
        station.Update(request.Name, request.NameAr, request.SortOrder, request.IsDefault,
            request.TimingThresholds, request.DisplayConfig, request.AlertConfig, request.AutoBumpMinutes);

        // A null IsActive leaves the state unchanged. False on a station that is already inactive
        // skips the ticket query and does nothing.
        if (request.IsActive == false && station.IsActive)
        {
            // Deactivation guard — a station with tickets still in flight cannot be switched off.
            var hasActiveTickets = await _db.KdsTickets.AnyAsync(
                t => t.StationId == station.Id
                && t.TenantId == _tenant.TenantId
                && t.State != KdsTicketState.Served && t.State != KdsTicketState.Voided, ct);
            // Only Served and Voided count as finished; a ticket in any other state blocks
            // deactivation.
            if (hasActiveTickets)
            {
                throw new DomainException("STATION_HAS_ACTIVE_TICKETS",
                    "Cannot switch off a station that has active KDS tickets.");
            }

            station.Deactivate();
        }
        else if (request.IsActive == true)
        {
            // Activate is called whenever true is sent, even for a station that is already active.
            station.Activate();
        }

        // Keep this station as the only default.
        if (station.IsDefault)
            await KdsDefaultStation.ClearOthersAsync(_db, station, ct);

        // This save is reached only when no exception was thrown above.
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("KDS station {StationId} updated", station.Id);

        // The DTO is built from the entity after saving, so it shows the station's stored values
        // rather than echoing the request.
        return new KdsStationDto(station.Id, station.BranchId, station.Name, station.NameAr,
            station.SortOrder, station.IsActive, station.IsDefault,
            station.TimingThresholds, station.DisplayConfig, station.AlertConfig, station.AutoBumpMinutes);
    }
}

public class UpdateKdsStationCommandValidator : AbstractValidator<UpdateKdsStationCommand>
{
    public UpdateKdsStationCommandValidator()
    {
        // For a Guid, NotEmpty rejects Guid.Empty.
        RuleFor(x => x.Id)
            .NotEmpty().WithMessage("Station ID is required.");

        RuleFor(x => x.Name)
            .NotEmpty().WithMessage("Station name is required.")
            .MaximumLength(200).WithMessage("Station name must not exceed 200 characters.");

        RuleFor(x => x.NameAr)
            .NotEmpty().WithMessage("Station Arabic name is required.")
            .MaximumLength(200).WithMessage("Station Arabic name must not exceed 200 characters.");

        // Zero is allowed, and duplicate sort orders across stations are not checked here.
        RuleFor(x => x.SortOrder)
            .GreaterThanOrEqualTo(0).WithMessage("Sort order must be 0 or greater.");
    }
}
