/*
 * Marks a chosen set of the current user's notifications as read in one bulk update. The validator
 * rejects an empty id list.
 */
using FluentValidation;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Notifications.Commands;

public record MarkNotificationsReadCommand(List<Guid> Ids) : IRequest;

public class MarkNotificationsReadCommandHandler : IRequestHandler<MarkNotificationsReadCommand>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public MarkNotificationsReadCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task Handle(MarkNotificationsReadCommand request, CancellationToken ct)
    {
        // The filter matches only rows of the current tenant and user, so unknown or foreign ids
        // change nothing. Already-read rows are skipped: for ids [a, b] where b is read, only a is
        // updated. ExecuteUpdateAsync writes directly without loading the entities.
        await _db.Notifications
            .Where(n => n.TenantId == _tenant.TenantId && n.UserId == _tenant.UserId && request.Ids.Contains(n.Id) && !n.IsRead)
            .ExecuteUpdateAsync(s => s.SetProperty(n => n.IsRead, true), ct);
    }
}

public class MarkNotificationsReadCommandValidator : AbstractValidator<MarkNotificationsReadCommand>
{
    public MarkNotificationsReadCommandValidator()
    {
        // NotEmpty fails for both a null list and an empty one.
        RuleFor(x => x.Ids).NotEmpty().WithMessage("At least one notification ID is required.");
    }
}
