using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Shifts.Queries;

/// <summary>
/// Lists all currently open shifts at a branch — one per open drawer/station. Oldest-first.
/// No permission gate: the shift opener surface is callable by any logged-in user pre-shift.
/// </summary>
public record ListOpenShiftsQuery(Guid? BranchId = null)
    : IRequest<List<OpenShiftDto>>;

/// <summary>
/// Falls back to the current tenant's branch when no branch is given; with neither, the result is
/// an empty list rather than an error.
/// </summary>
public class ListOpenShiftsQueryHandler
    : IRequestHandler<ListOpenShiftsQuery, List<OpenShiftDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public ListOpenShiftsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<List<OpenShiftDto>> Handle(ListOpenShiftsQuery request, CancellationToken ct)
    {
        var branchId = request.BranchId ?? _tenant.BranchId;
        // No branch to scope by, so nothing is queried.
        if (branchId is null) return [];

        var open = await _db.Shifts.AsNoTracking()
            .Where(s => s.BranchId == branchId && s.Status == "Open")
            .OrderBy(s => s.OpenedAt)
            .ToListAsync(ct);

        // Skips the two lookups below when there are no open shifts.
        if (open.Count == 0) return [];

        // Resolve the drawer terminals and the users' names in one round trip each.
        var tillIds = open.Select(s => s.DrawerTerminalId).OfType<Guid>().Distinct().ToList();
        // Shifts with no drawer terminal are dropped by OfType, so a shift opened without a drawer
        // gets a null till name and is never flagged stale.
        var tills = await _db.Terminals.AsNoTracking()
            .Where(t => tillIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => new { t.Name, t.IsActive }, ct);

        // Names are looked up once per distinct user; a user with several open shifts appears once
        // in the id list.
        var userIds = open.Select(s => s.UserId).Distinct().ToList();
        var users = await _db.UserProfiles.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        // Output keeps the OpenedAt order from the query; a missing profile yields a null cashier
        // name rather than dropping the shift.
        return open.Select(s => new OpenShiftDto(
            s.Id,
            s.BranchId,
            s.Scope,
            s.DrawerTerminalId,
            s.DrawerTerminalId is { } tillId && tills.TryGetValue(tillId, out var till) ? till.Name : null,
            s.UserId,
            users.GetValueOrDefault(s.UserId),
            s.TerminalId,
            s.OpenedAt,
            // True once the drawer terminal has been deactivated: that drawer is stale.
            s.DrawerTerminalId is { } tillId2 && tills.TryGetValue(tillId2, out var till2) && !till2.IsActive))
            .ToList();
    }
}
