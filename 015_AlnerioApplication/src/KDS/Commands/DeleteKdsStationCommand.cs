/*
 * Soft-deletes a KDS station for the current tenant. The command carries the station id and
 * declares, through its interfaces, the kds:manage permission and the KitchenDisplay feature it
 * needs. The handler first loads the station within the tenant, then refuses if the station still
 * has active tickets. Only after both checks pass does it deactivate the station and save.
 */
using System.Linq;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.KDS.Entities;
using Alnerio.Domain.KDS.Enums;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.KDS.Commands;

public record DeleteKdsStationCommand(Guid Id) : IRequest, IRequirePermission, IRequireFeature, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "kds:manage";
    string IRequireFeature.RequiredFeature => "KitchenDisplay";
}

public class DeleteKdsStationCommandHandler : IRequestHandler<DeleteKdsStationCommand>
{
    private readonly Common.Interfaces.ICurrentTenantService _tenant;
    private readonly Common.Interfaces.ITenantDbContext _db;
    private readonly ILogger<DeleteKdsStationCommandHandler> _logger;

    public DeleteKdsStationCommandHandler(Common.Interfaces.ICurrentTenantService tenant, Common.Interfaces.ITenantDbContext db, ILogger<DeleteKdsStationCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task Handle(DeleteKdsStationCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Deleting KDS station {StationId} for tenant {TenantId}", request.Id, _tenant.TenantId);

        // Filtering on TenantId as well as Id means a station belonging to another tenant yields
        // NotFoundException, the same as a missing id.
        var station = await _db.KdsStations.FirstOrDefaultAsync(s => s.Id == request.Id && s.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("KdsStation", request.Id);

        // A ticket counts as active in any state except Served or Voided, so one Pending-style
        // ticket blocks the whole deletion.
        var hasActiveTickets = await _db.KdsTickets.AnyAsync(t => t.StationId == request.Id
            && t.TenantId == _tenant.TenantId
            && t.State != KdsTicketState.Served
            && t.State != KdsTicketState.Voided, ct);
        if (hasActiveTickets)
            throw new DomainException("STATION_HAS_ACTIVE_TICKETS", "Cannot delete a station that has active KDS tickets.");

        // The station is deactivated through the entity rather than removed from the set.
        station.Deactivate();
        // Saving comes last, so if either check throws, nothing is written.
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("KDS station {StationId} deactivated", station.Id);
    }
}
