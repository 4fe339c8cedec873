/*
 * Defines the request for creating a kitchen display station and handles it. The handler builds
 * the station for the current tenant, clears the default flag from other stations if needed,
 * saves, and returns the station as a DTO. The permission and feature requirements are exposed
 * only through explicit interface members.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Domain.KDS.Entities;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.KDS.Commands;

public record CreateKdsStationCommand(
    Guid BranchId,
    string Name,
    string NameAr,
    int SortOrder,
    bool IsDefault = false) : IRequest<KdsStationDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Explicit implementation keeps these off the record's public members. They can be read only
    /// when the command is used as IRequirePermission or IRequireFeature.
    /// </summary>
    string IRequirePermission.RequiredPermission => "kds:manage";
    string IRequireFeature.RequiredFeature => "KitchenDisplay";
}

public class CreateKdsStationCommandHandler : IRequestHandler<CreateKdsStationCommand, KdsStationDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<CreateKdsStationCommandHandler> _logger;

    public CreateKdsStationCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<CreateKdsStationCommandHandler> logger)
    {
        _tenant = tenant; _db = db; _logger = logger;
    }

    public async Task<KdsStationDto> Handle(CreateKdsStationCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Creating KDS station {Name} for tenant {TenantId}", request.Name, _tenant.TenantId);

        var station = KdsStation.Create(_tenant.TenantId, request.BranchId, request.Name, request.NameAr, request.SortOrder, request.IsDefault);

        // Other stations are cleared only when the new one is default, and the new station has not
        // yet been added when ClearOthersAsync runs.
        if (station.IsDefault)
            await KdsDefaultStation.ClearOthersAsync(_db, station, ct);

        _db.KdsStations.Add(station);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("KDS station {StationId} created with name {Name}", station.Id, station.Name);
        // The DTO is read from the entity, so it returns whatever Create set, such as Id and
        // IsActive, rather than echoing the request.
        return new KdsStationDto(
            station.Id, station.BranchId, station.Name, station.NameAr,
            station.SortOrder, station.IsActive, station.IsDefault,
            station.TimingThresholds, station.DisplayConfig,
            station.AlertConfig, station.AutoBumpMinutes);
    }
}
