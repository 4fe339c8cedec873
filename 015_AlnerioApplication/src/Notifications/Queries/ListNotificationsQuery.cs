/*
 * Returns one page of the current user's notifications in the current tenant, newest first, with
 * the total count, as NotificationDto items. Both the count and the page come from the same
 * filtered query.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Notifications.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Notifications.Queries;

public record ListNotificationsQuery(int Page = 1, int PageSize = 20) : IRequest<PagedResult<NotificationDto>>;

public class ListNotificationsQueryHandler : IRequestHandler<ListNotificationsQuery, PagedResult<NotificationDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public ListNotificationsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<PagedResult<NotificationDto>> Handle(ListNotificationsQuery request, CancellationToken ct)
    {
        // Caps the page size at 100; a request for 250 gets 100 items per page.
        var pageSize = Math.Min(request.PageSize, 100);
        var query = _db.Notifications
            .AsNoTracking()
            .Where(n => n.TenantId == _tenant.TenantId && n.UserId == _tenant.UserId);

        // Counts before paging, so the total covers every matching notification, not just this
        // page.
        var total = await query.CountAsync(ct);
        var items = await query
            .OrderByDescending(n => n.CreatedAt)
            .Skip((request.Page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        var dtos = items.Select(n => new NotificationDto(n.Id, n.Message, n.Severity, n.IsRead, n.CreatedAt, n.Source)).ToList();
        // Returns the capped page size, which may differ from the requested one.
        return new PagedResult<NotificationDto>(dtos, total, request.Page, pageSize);
    }
}
