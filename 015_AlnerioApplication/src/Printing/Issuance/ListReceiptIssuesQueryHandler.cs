using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Read-only needs-attention surface.  Exactly the states a user still
/// owes a decision on: Uncertain (a delivery may already have hit paper),
/// Failed (genuinely did not print) and, on a cloud deployment, Unavailable (an
/// agent-class printer cannot be reached from a server).  Awaiting - still in
/// flight - is deliberately omitted.
/// </summary>
public class ListReceiptIssuesQueryHandler(
    ITenantDbContext db,
    ICurrentTenantService tenant,
    IReceiptDispatchCapability dispatch) : IRequestHandler<ListReceiptIssuesQuery, List<ReceiptIssueDto>>
{
    /// <summary>
    /// Returns at most 500 rows, newest first; an empty list means nothing in scope is Uncertain,
    /// Failed or, on a deployment that cannot dispatch, Unavailable.
    /// </summary>
    public async Task<List<ReceiptIssueDto>> Handle(ListReceiptIssuesQuery request, CancellationToken ct)
    {
        // Branch-scoped, but holders of "reports:view" see the whole tenant;
        // everyone else with a branch sees their own branch.
        var canSeeAllBranches = tenant.HasPermission("reports:view");
        var branchId = tenant.BranchId;
        // A deployment that cannot dispatch itself is treated as cloud, which is what lets
        // Unavailable rows into the list.
        var cloud = !dispatch.CanDispatch;

        var unresolved = db.ReceiptIssuances.AsNoTracking()
            .Where(i => i.DeliveryState == "Uncertain"
                     || i.DeliveryState == "Failed"
                     // Unavailable is only listed on a deployment that cannot
                     // dispatch to the printer itself.
                     || (cloud && i.DeliveryState == "Unavailable"));

        // Without the permission and without a branch, no branch filter applies, so such a caller
        // also sees the whole tenant.
        if (!canSeeAllBranches && branchId.HasValue)
        {
            // Copied to a plain Guid so the query captures a non-nullable value for the
            // comparison.
            var ownBranch = branchId.Value;
            unresolved = unresolved.Where(i => i.BranchId == ownBranch);
        }

        // Ordering before Take makes the 500-row cap keep the newest issues, not an arbitrary
        // subset.
        var query = unresolved.OrderByDescending(i => i.CreatedAt).Take(500);

        // Correlated-projection join: DisplayNumber inline -
        // no Ticket entity load.
        // Every output column is a mapped scalar: EF translates the whole shape
        // to one SQL statement.  Kept as a constructor call (not an object
        // initializer) - the expression must stay translatable.
        return await query
            .Select(i => new ReceiptIssueDto(
                i.Id,
                i.TicketId,
                db.Tickets.Where(t => t.Id == i.TicketId).Select(t => t.DisplayNumber).FirstOrDefault(),
                i.BranchId,
                i.Kind,
                i.DeliveryState,
                i.CreatedAt,
                i.DispatchGeneration,
                i.DuplicatePossible))
            .ToListAsync(ct);
    }
}
