using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Domain.Shifts;
using Alnerio.Domain.Shifts.Aggregates;
using Alnerio.Mediation;

namespace Alnerio.Application.Shifts.Queries;

public record GetZReportQuery(Guid ShiftId) : IRequest<ZReportDto>, IRequirePermission
{
    /// <summary>
    /// Closed shifts expose frozen cash figures, so the whole report needs the reporting
    /// permission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:view";
}

/// <summary>
/// Read-only, never mutates: a closed shift is read from its FROZEN <see cref="Shift.ZReportSnapshot"/>,
/// with only the cashier name resolved live. An open shift, or a closed one without a readable
/// snapshot, is computed now. Reports:view.
/// </summary>
public class GetZReportQueryHandler : IRequestHandler<GetZReportQuery, ZReportDto>
{
    private readonly IShiftRepository _shiftRepository;
    private readonly ITenantDbContext _db;

    public GetZReportQueryHandler(IShiftRepository shiftRepository, ITenantDbContext db)
    {
        _shiftRepository = shiftRepository;
        _db = db;
    }

    public async Task<ZReportDto> Handle(GetZReportQuery request, CancellationToken ct)
    {
        var shift = await _shiftRepository.GetByIdWithMovementsAsync(request.ShiftId, ct)
            ?? throw new NotFoundException(nameof(Shift), request.ShiftId);

        // Only closed shifts carry a snapshot; an open one always falls through to a live
        // computation.
        if (shift.Status == "Closed")
        {
            var snapshot = ZReportCalculator.ReadSnapshot(shift);
            if (snapshot is not null)
            {
                // The cashier name resolves LIVE from the cashier user; the name written at
                // close is kept only when that lookup finds none.
                return snapshot with 
                { 
                    CashierName = await ZReportCalculator.CashierNameAsync(_db, shift.UserId, ct) ?? snapshot.CashierName
                };
            }
        }

        // Open shift, or a closed one whose snapshot could not be read:
        // compute it now (never persisted).
        return shift.Status == "Closed"
            ? await ZReportCalculator.ComputeLegacyAsync(_db, shift, ct)
            : await ZReportCalculator.ComputeAsync(_db, shift, ct, includeUnclaimed: true);
    }
}
