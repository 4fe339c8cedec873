/*
 * Answers whether a branch's till has no drawer: the handler takes the request's branch or falls
 * back to the current tenant's branch, passes the check to ShiftDrawers.IsTillWithoutDrawerAsync,
 * and wraps the result in a SessionDrawerDto.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Shifts.Queries;

/// <summary>
/// Read-only probe powering the Operation-Mode recovery: reports whether the branch's till is left
/// without a drawer. Scoped to the active tenant.
/// </summary>
public record GetSessionDrawerQuery(Guid? BranchId = null) : IRequest<SessionDrawerDto>;

public class GetSessionDrawerQueryHandler : IRequestHandler<GetSessionDrawerQuery, SessionDrawerDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public GetSessionDrawerQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<SessionDrawerDto> Handle(GetSessionDrawerQuery request, CancellationToken ct)
    {
        var branchId = request.BranchId ?? _tenant.BranchId;
        // When neither the request nor the tenant gives a branch, there is nothing to check, so
        // the answer is false rather than an error.
        if (branchId is null) return new SessionDrawerDto(false);

        var orphaned = await ShiftDrawers.IsTillWithoutDrawerAsync(_db, _tenant, branchId.Value, ct);
        return new SessionDrawerDto(orphaned);
    }
}
