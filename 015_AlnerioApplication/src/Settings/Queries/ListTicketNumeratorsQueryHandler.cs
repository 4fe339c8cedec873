/*
 * Lists the current tenant's ticket numerators in name order, each with how many ticket types and
 * departments point to it. Three read-only queries run one after another, all filtered by the
 * current tenant. The two count maps are then joined to the numerators in memory.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Queries;

public class ListTicketNumeratorsQueryHandler : IRequestHandler<ListTicketNumeratorsQuery, List<TicketNumeratorDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public ListTicketNumeratorsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<List<TicketNumeratorDto>> Handle(ListTicketNumeratorsQuery request, CancellationToken ct)
    {
        var nums = await _db.TicketNumerators.AsNoTracking()
            .Where(n => n.TenantId == _tenant.TenantId)
            .OrderBy(n => n.Name)
            .ToListAsync(ct);
        // Only rows that have a numerator assigned are grouped, so the map holds one entry per
        // referenced numerator id, and numerators nothing refers to have no key.
        var byTicketType = await _db.TicketTypes.AsNoTracking()
            .Where(t => t.TenantId == _tenant.TenantId && t.TicketNumeratorId != null)
            .GroupBy(t => t.TicketNumeratorId!.Value)
            .Select(g => new { NumeratorId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.NumeratorId, x => x.Count, ct);
        var byDepartment = await _db.Departments.AsNoTracking()
            .Where(d => d.TenantId == _tenant.TenantId && d.TicketNumeratorId != null)
            .GroupBy(d => d.TicketNumeratorId!.Value)
            .Select(g => new { NumeratorId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.NumeratorId, x => x.Count, ct);
        // GetValueOrDefault gives 0 for a missing key, so a numerator that no department uses gets
        // a department count of 0.
        return nums.Select(n => new TicketNumeratorDto(n.Id, n.Name, n.SystemKey, n.Prefix, n.PadWidth, n.ResetPolicy,
            n.HasIssued,
            byTicketType.GetValueOrDefault(n.Id), byDepartment.GetValueOrDefault(n.Id), n.CreatedAt)).ToList();
    }
}
