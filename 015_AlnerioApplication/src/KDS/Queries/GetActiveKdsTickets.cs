/*
 * Returns a kitchen station's tickets that are neither served nor voided, oldest first, as DTOs
 * with their order lines nested. The query record carries the station id and states its required
 * feature and permission through explicit interface members. The handler reads through the tenant
 * context without tracking and projects each ticket straight into a DTO.
 */
using Alnerio.Domain.KDS.Enums;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.KDS.Queries;

public record GetActiveKdsTicketsQuery(Guid StationId) 
    : IRequest<List<KdsTicketDto>>, IRequireFeature, IRequirePermission
{
    string IRequireFeature.RequiredFeature => "KitchenDisplay";
    string IRequirePermission.RequiredPermission => "kds:view";
}

public class GetActiveKdsTicketsQueryHandler : IRequestHandler<GetActiveKdsTicketsQuery, List<KdsTicketDto>>
{
    private static readonly string ServedState = KdsTicketState.Served.ToString();
    private static readonly string VoidedState = KdsTicketState.Voided.ToString();

    private readonly ITenantDbContext _db;
    private readonly ILogger<GetActiveKdsTicketsQueryHandler> _logger;

    public GetActiveKdsTicketsQueryHandler(ITenantDbContext db, ILogger<GetActiveKdsTicketsQueryHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<List<KdsTicketDto>> Handle(GetActiveKdsTicketsQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Getting active KDS tickets for station {StationId}", request.StationId);

        // Any state other than Served or Voided counts as active. State and Priority are sent as
        // enum names. Order lines are sorted by SortOrder, and voided lines are kept; only their
        // IsVoided flag marks them. Ordering by CreatedAt puts a ticket created at 10:00 before
        // one created at 10:05. A station with no active tickets yields an empty list.
        return await _db.KdsTickets
            .AsNoTracking()
            .Where(t => t.StationId == request.StationId)
            .Where(t => t.State != KdsTicketState.Served && t.State != KdsTicketState.Voided)
            .OrderBy(t => t.CreatedAt)
            .Include(t => t.OrderLines)
            .Select(t => new KdsTicketDto(
                t.Id, t.StationId, t.TicketId, t.TicketNumber, t.DisplayNumber,
                t.State.ToString(), t.Priority.ToString(),
                t.CreatedByUserName, t.CreatedAt, t.StartedAt, t.ReadyAt, t.ServedAt, t.VoidedAt, t.ModifiedAt,
                t.EntityId, t.EntityTypeName, t.EntityName,
                t.OrderLines.OrderBy(ol => ol.SortOrder).Select(ol => new KdsOrderLineDto(
                    ol.Id, ol.OrderLineId, ol.ProductNameAr, ol.ProductNameEn,
                    ol.Quantity, ol.ModifiersJson, ol.CustomizationsJson, ol.Notes,
                    ol.SortOrder, ol.IsVoided, ol.UnitCode
                )).ToList()
            ))
            .ToListAsync(ct);
    }
}
