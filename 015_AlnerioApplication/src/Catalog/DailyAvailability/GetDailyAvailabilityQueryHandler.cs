/*
 * Returns a branch's daily availability rows for today: checks cross-branch access, resolves the
 * acting branch, takes today's date from the ledger, then reads rows under a snapshot.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// The acting branch's daily availability rows for today, read under a snapshot.
/// </summary>
public sealed class GetDailyAvailabilityQueryHandler(
    ITenantDbContext db,
    ICurrentTenantService tenant,
    DailyAvailabilityLedger ledger,
    IReadSnapshot snapshot)
    : IRequestHandler<GetDailyAvailabilityQuery, List<DailyAvailabilityRowDto>>
{
    public async Task<List<DailyAvailabilityRowDto>> Handle(GetDailyAvailabilityQuery request, CancellationToken ct)
    {
        // The check applies only when both branches are known and differ; a terminal session or
        // the reports:view permission passes it.
        if (request.BranchId is { } branchId && tenant.BranchId is { } ownBranchId && branchId != ownBranchId)
        {
            if (tenant.TerminalId is null && !tenant.HasPermission("reports:view"))
            {
                throw new ForbiddenException(
                    "Permission 'reports:view' is required to read another branch's daily quantities.");
            }
        }

        var branch = await DailyAvailabilityQueries.ActingBranchAsync(db, tenant, request.BranchId, ct);
        var today = await ledger.TodayAsync(ct);

        // Await using keeps the snapshot open until the rows are read, then disposes it.
        await using var read = await snapshot.BeginAsync(db, ct);
        return await DailyAvailabilityQueries.RowsAsync(db, today, branch, ct: ct);
    }
}
