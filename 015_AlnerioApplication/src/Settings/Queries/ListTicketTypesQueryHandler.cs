/*
 * Answers the ticket-type list query for the current tenant by filtering and ordering the rows in
 * the database query, then mapping each loaded entity into a DTO.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Settings.Queries;

public class ListTicketTypesQueryHandler : IRequestHandler<ListTicketTypesQuery, List<TicketTypeDto>>
{
    private ICurrentTenantService _tenant;
    private ITenantDbContext _db;
    private ILogger<ListTicketTypesQueryHandler> _logger;

    public ListTicketTypesQueryHandler(ICurrentTenantService tenant, ITenantDbContext db,
        ILogger<ListTicketTypesQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<List<TicketTypeDto>> Handle(ListTicketTypesQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing ticket types for tenant {TenantId}", _tenant.TenantId);
        // Rows are read without change tracking and with their required entity types loaded,
        // restricted to the caller's tenant id.
        var query = _db.TicketTypes.AsNoTracking()
            .Include(t => t.RequiredEntityTypes)
            .Where(t => t.TenantId == _tenant.TenantId);
        // Inactive types are dropped unless the request asks for them, so the default listing
        // shows only active ones.
        if (!request.IncludeInactive) query = query.Where(t => t.IsActive);
        // Ties on SortOrder fall back to the English name, so two types both at SortOrder 1 come
        // out alphabetically.
        var list = await query.OrderBy(t => t.SortOrder).ThenBy(t => t.NameEn).ToListAsync(ct);
        return list.Select(t => new TicketTypeDto(
            t.Id, t.Code, t.NameAr, t.NameEn, t.Color, t.Icon,
            t.ScheduledAtMode, t.RequiresCustomer, t.RequiresAddress,
            t.DefaultPrintTemplateId, t.TicketNumeratorId,
            t.IsDefault, t.IsActive, t.SortOrder, t.CreatedAt,
            t.RequiredEntityTypeIds, t.RequiredEntitiesMode
        )).ToList();
    }
}
