/*
 * Marks every unread notification of the current user in the current tenant as read, in one bulk
 * update. Running it again changes no rows.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Notifications.Commands;

public record MarkAllNotificationsReadCommand : IRequest;

public class MarkAllNotificationsReadCommandHandler : IRequestHandler<MarkAllNotificationsReadCommand>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public MarkAllNotificationsReadCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task Handle(MarkAllNotificationsReadCommand request, CancellationToken ct)
    {
        // ExecuteUpdateAsync issues a single database UPDATE without loading entities, so no
        // SaveChanges call is needed and tracked entities are not refreshed.
        await _db.Notifications
            .Where(n => n.TenantId == _tenant.TenantId && n.UserId == _tenant.UserId && !n.IsRead)
            .ExecuteUpdateAsync(s => s.SetProperty(n => n.IsRead, true), ct);
    }
}
