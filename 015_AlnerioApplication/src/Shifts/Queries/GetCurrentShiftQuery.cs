/*
 * Finds the caller's open shift for a single drawer in a branch and returns it as a DTO, or null
 * when no branch, drawer or open shift can be found. The branch is resolved first, then the
 * branch's drawer scope, then the drawer within that scope. That drawer's key selects the open
 * shift, which is mapped with its drawer names and has its drawer figures redacted unless the
 * caller holds reports:view.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Domain.Shifts;

namespace Alnerio.Application.Shifts.Queries;

/// <summary>BranchId defaults to the current user's branch when omitted. When no drawer
/// resolves for the caller, there is no current shift (null).</summary>
public record GetCurrentShiftQuery(Guid? BranchId = null, Guid? DrawerTerminalId = null) : IRequest<ShiftDto?>;

public class GetCurrentShiftQueryHandler : IRequestHandler<GetCurrentShiftQuery, ShiftDto?>
{
    private readonly ICurrentTenantService _tenant;
    private readonly IShiftRepository _shiftRepository;
    private readonly ITenantDbContext _db;

    public GetCurrentShiftQueryHandler(ICurrentTenantService tenant, IShiftRepository shiftRepository, ITenantDbContext db)
    {
        _tenant = tenant;
        _shiftRepository = shiftRepository;
        _db = db;
    }

    public async Task<ShiftDto?> Handle(GetCurrentShiftQuery request, CancellationToken ct)
    {
        // An explicit BranchId takes precedence over the tenant's branch; when both are null,
        // there is no shift to return.
        var branchId = request.BranchId ?? _tenant.BranchId;
        if (branchId is null) return null;

        // The scope has to be loaded first because ResolveAsync uses it to choose the drawer.
        var scope = await ShiftDrawers.ScopeOfAsync(_db, branchId.Value, ct);
        var drawer = await ShiftDrawers.ResolveAsync(_db, _tenant, branchId.Value, scope, request.DrawerTerminalId, ct);
        if (drawer is null) return null;

        var shift = await _shiftRepository.GetCurrentOpenShiftForDrawerAsync(branchId.Value, drawer.Key, ct);
        if (shift is null) return null;

        var names = await Mapping.ShiftMapper.DrawerNamesAsync(_db, [shift], ct);
        var dto = Mapping.ShiftMapper.ToDto(shift, names);
        // Callers without reports:view still get the shift, but only after it passes through
        // RedactDrawerFigures.
        return _tenant.HasPermission("reports:view") ? dto : Mapping.ShiftMapper.RedactDrawerFigures(dto);
    }
}
