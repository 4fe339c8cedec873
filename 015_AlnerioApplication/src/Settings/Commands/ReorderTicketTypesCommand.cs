/*
 * Reorders the current tenant's ticket types. The validator rejects an empty or
 * duplicate-containing OrderedIds. The handler turns each id's index into a sort order, loads only
 * the tenant's matching ticket types and saves them together.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Commands;

public record ReorderTicketTypesCommand(IReadOnlyList<Guid> OrderedIds)
    : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}

public class ReorderTicketTypesCommandValidator : AbstractValidator<ReorderTicketTypesCommand>
{
    public ReorderTicketTypesCommandValidator()
    {
        RuleFor(x => x.OrderedIds).NotEmpty();
        // Comparing the distinct count with the full count catches repeats. For [A, A, B] it is 2
        // against 3, so the rule fails. The handler's ToDictionary could not take such a list.
        RuleFor(x => x.OrderedIds)
            .Must(ids => ids.Distinct().Count() == ids.Count)
            .WithMessage("OrderedIds must not contain duplicates.")
            .WithErrorCode($"ORDERED_IDS_DUPLICATE");
    }
}

public class ReorderTicketTypesCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    : IRequestHandler<ReorderTicketTypesCommand, Unit>
{
    public async Task<Unit> Handle(ReorderTicketTypesCommand request, CancellationToken ct)
    {
        var idToPosition = request.OrderedIds
            .Select((id, idx) => (id, idx))
            .ToDictionary(x => x.id, x => x.idx);

        // The tenant filter means ids belonging to another tenant, or unknown ids, are dropped
        // silently rather than reported.
        var types = await db.TicketTypes
            .Where(t => t.TenantId == tenant.TenantId && request.OrderedIds.Contains(t.Id))
            .ToListAsync(ct);

        // The indexer cannot miss, because every loaded ticket type was selected by an id taken
        // from OrderedIds.
        foreach (var t in types)
            t.SetSortOrder(idToPosition[t.Id]);

        await db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
