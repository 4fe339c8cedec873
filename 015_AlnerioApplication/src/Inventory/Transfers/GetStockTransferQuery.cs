/*
 * Serves a request for one stock transfer by id: the query requires inventory:view and the
 * Inventory feature, and the handler passes the tenant id, its business calendar's IANA zone, the
 * id and a cost-visibility flag to StockTransferReader.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Transfers;

/// <summary>One transfer, full: header and lines.</summary>
public sealed record GetStockTransferQuery(Guid StockTransferId)
    : IRequest<StockTransferDto>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// Explicit implementation: the requirement is reachable only through IRequirePermission, not
    /// as a public property of the query.
    /// </summary>
    string IRequirePermission.RequiredPermission => "inventory:view";
    string IRequireFeature.RequiredFeature => "Inventory";
}

public sealed class GetStockTransferQueryHandler : IRequestHandler<GetStockTransferQuery, StockTransferDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;

    public GetStockTransferQueryHandler(ICurrentTenantService tenant, ITenantDbContext db,
        IBusinessCalendarProvider calendar) { _tenant = tenant; _db = db; _calendar = calendar; }

    public async Task<StockTransferDto> Handle(GetStockTransferQuery request, CancellationToken ct)
    {
        // Transfer cost is source-side cost: it is shown only to users who may
        // view reports.
        var canViewCost = _tenant.HasPermission("reports:view");
        var calendar = await _calendar.GetAsync(ct);
        // The cost flag rests on reports:view, not the inventory:view the query requires, so a
        // user may read a transfer without seeing its cost.
        return await StockTransferReader.ReadAsync(_db, _tenant.TenantId, calendar.IanaZoneId(),
            request.StockTransferId, canViewCost, ct);
    }
}
