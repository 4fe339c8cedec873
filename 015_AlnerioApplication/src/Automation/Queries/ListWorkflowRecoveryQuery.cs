using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Domain.Common.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.Queries;

/// <summary>
/// Work that must not run again blind, awaiting a decision: deferred events whose
/// status is Pending (they can run) or Failed (needs review - an unknown outcome), newest
/// first, ticket references resolved to display numbers in one extra query.
/// </summary>
public partial record ListWorkflowRecoveryQuery(int Page = 1, int PageSize = 20) : IRequest<PagedResult<WorkflowRecoveryDto>>, IRequirePermission
{
    /// <summary>
    /// Only holders of settings:manage may list deferred work.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public sealed class ListWorkflowRecoveryQueryHandler(ITenantDbContext db, ICurrentTenantService tenant)
    : IRequestHandler<ListWorkflowRecoveryQuery, PagedResult<WorkflowRecoveryDto>>
{
    public async Task<PagedResult<WorkflowRecoveryDto>> Handle(ListWorkflowRecoveryQuery request, CancellationToken ct)
    {
        // PageSize below 1 falls back to 20 and anything above 200 is capped, so a request can
        // never ask for an unbounded page.
        var pageSize = request.PageSize < 1 ? 20 : Math.Min(request.PageSize, 200);
        // Capping page at int.MaxValue / pageSize keeps (page - 1) * pageSize from overflowing in
        // Skip; page 0 or negative becomes 1.
        var page = Math.Clamp(request.Page, 1, int.MaxValue / pageSize);

        var baseQuery = db.DeferredEvents.AsNoTracking()
            .Where(e => e.TenantId == tenant.TenantId && (e.Status == "Pending" || e.Status == "Failed"));

        // Total counts every matching row, not just this page, and uses the same filter as the
        // rows.
        var total = await baseQuery.CountAsync(ct);
        var rows = await baseQuery
            .OrderByDescending(e => e.CreatedAt).ThenByDescending(e => e.Id)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Select(e => new { e.Id, e.TicketId, e.Kind, e.Status, e.CreatedAt, e.LastError })
            .ToListAsync(ct);

        // Tickets by id - one pass resolving just the display numbers of this page's
        // references.
        var ticketIds = rows.Where(r => r.TicketId != null).Select(r => r.TicketId!.Value).Distinct().ToList();
        var numbers = await db.Tickets.AsNoTracking()
            .Where(t => ticketIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.DisplayNumber, ct);

        var items = rows.Select(r =>
        {
            // Only a non-Pending row whose error starts with the exact restart marker counts as
            // NeedsReview; any other Failed row is ReviewRequired.
            var isReview = r.Status != "Pending" && r.LastError is not null
                && r.LastError.StartsWith("Needs review after a restart", StringComparison.Ordinal);
            return new WorkflowRecoveryDto(
                r.Id, r.TicketId, r.Kind,
                r.Status == "Pending" ? "Pending" : isReview ? "NeedsReview" : "ReviewRequired",
                r.CreatedAt,
                r.TicketId is { } tid && numbers.TryGetValue(tid, out var num) ? num : null,
                isReview ? ReviewItemsOf(r.LastError!) : null);
        }).ToList();

        return new PagedResult<WorkflowRecoveryDto>(items, total, page, pageSize);
    }

    /// <summary>
    /// The item list out of a review marker ("Needs review after a restart: partially
    /// paid:T0001; loyalty earn or reversal state..."): after the prefix, cut at the
    /// re-run instruction when there is one, then split the semicolon-separated
    /// remainder. The marker's own "failed:" segment is not an item.
    /// </summary>
    private static IReadOnlyList<string> ReviewItemsOf(string note)
    {
        // TrimStart drops the colon and spaces after the prefix, so both "prefix: a" and
        // "prefix:a" give "a".
        var rest = note["Needs review after a restart".Length..].TrimStart(':', ' ');
        var stop = rest.IndexOf(" | re-run:", StringComparison.Ordinal);
        if (stop >= 0) rest = rest[..stop];
        return rest.Split("; ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => !x.StartsWith("failed:", StringComparison.Ordinal))
            .ToList();
    }
}
