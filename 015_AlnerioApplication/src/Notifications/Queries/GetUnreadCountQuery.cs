/*
 * Counts the current user's unread notifications in the current tenant, reading without tracking
 * because nothing is changed.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Notifications.Queries;

public record GetUnreadCountQuery : IRequest<int>;

public class GetUnreadCountQueryHandler : IRequestHandler<GetUnreadCountQuery, int>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public GetUnreadCountQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    /// <summary>
    /// Matching both tenant and user keeps other tenants' rows out of the count; the result is zero
    /// when none match.
    /// </summary>
    public Task<int> Handle(GetUnreadCountQuery request, CancellationToken ct) =>
        _db.Notifications
            .AsNoTracking()
            .CountAsync(n => n.TenantId == _tenant.TenantId && n.UserId == _tenant.UserId && !n.IsRead, ct);
}
