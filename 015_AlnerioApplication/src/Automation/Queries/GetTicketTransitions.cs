/*
 * Lists the tenant context's ticket state transitions for callers holding settings:manage. Each
 * transition is returned with its source state, target state and required permission. Rows are
 * read without tracking, sorted by source state and then target state, and turned into DTOs after
 * loading.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Automation.DTOs;

namespace Alnerio.Application.Automation.Queries;

public record ListTicketTransitionsQuery()
    : IRequest<List<TicketTransitionDto>>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public class ListTicketTransitionsQueryHandler(ITenantDbContext db)
    : IRequestHandler<ListTicketTransitionsQuery, List<TicketTransitionDto>>
{
    public async Task<List<TicketTransitionDto>> Handle(ListTicketTransitionsQuery request, CancellationToken ct)
    {
        // The two sort keys keep transitions that leave the same state together, ordered by their
        // target state.
        var transitions = await db.TicketStateTransitions.AsNoTracking()
            .OrderBy(t => t.FromState).ThenBy(t => t.ToState)
            .ToListAsync(ct);

        return transitions.Select(t => new TicketTransitionDto(
            t.Id, t.FromState, t.ToState, t.RequiredPermission)).ToList();
    }
}
