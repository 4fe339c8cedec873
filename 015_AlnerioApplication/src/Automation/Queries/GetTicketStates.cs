/*
 * Returns all ticket state definitions from the tenant database context as DTOs ordered by
 * SortOrder, for callers holding the settings:manage permission. The query record carries no data.
 * The handler reads the rows without tracking, sorts them in the database, then maps each one to a
 * DTO in memory.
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

public record ListTicketStatesQuery()
    : IRequest<List<TicketStateDto>>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public class ListTicketStatesQueryHandler(ITenantDbContext db)
    : IRequestHandler<ListTicketStatesQuery, List<TicketStateDto>>
{
    public async Task<List<TicketStateDto>> Handle(ListTicketStatesQuery request, CancellationToken ct)
    {
        // Rows are only read and mapped, so they are not attached to the context and a later save
        // cannot pick them up.
        var states = await db.TicketStateDefinitions.AsNoTracking()
            .OrderBy(s => s.SortOrder)
            .ToListAsync(ct);

        return states.Select(s => new TicketStateDto(
            s.Id, s.Name, s.DisplayNameAr, s.DisplayNameEn,
            s.Color, s.IsInitial, s.IsTerminal, s.IsSystem, s.SortOrder)).ToList();
    }
}
