/*
 * Pages through the current tenant's print jobs, newest first, optionally narrowed by status and
 * by printer, for callers holding "settings:manage". The query record carries the filters and
 * paging values. The handler clamps those values, builds a no-tracking query scoped to the tenant,
 * counts the matches, then fetches one page projected straight into PrintJobDto.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Queries;

public record ListPrintJobsQuery(
    int Page = 1,
    int PageSize = 50,
    string? Status = null,
    Guid? PrinterId = null) : IRequest<PagedResult<PrintJobDto>>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public class ListPrintJobsQueryHandler : IRequestHandler<ListPrintJobsQuery, PagedResult<PrintJobDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private const int DefaultPageSize = 50;
    private const int MaxPageSize = 200;

    public ListPrintJobsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<PagedResult<PrintJobDto>> Handle(ListPrintJobsQuery request, CancellationToken ct)
    {
        // Page values below 1 become 1. A PageSize of zero or less falls back to 50, and larger
        // sizes are capped at 200, so 0 gives 50 and 500 gives 200.
        var page = request.Page < 1 ? 1 : request.Page;
        var size = request.PageSize <= 0 ? DefaultPageSize : Math.Min(request.PageSize, MaxPageSize);

        IQueryable<Domain.Printing.Entities.PrintJob> query = _db.PrintJobs.AsNoTracking()
            .Where(j => j.TenantId == _tenant.TenantId);

        // A null, empty or whitespace Status means no status filter at all, not a match on an
        // empty status.
        if (!string.IsNullOrWhiteSpace(request.Status))
            query = query.Where(j => j.Status == request.Status);

        if (request.PrinterId.HasValue)
            query = query.Where(j => j.PrinterId == request.PrinterId.Value);

        // The count runs on the filtered but unpaged query, so totalCount covers every matching
        // job rather than just this page.
        var totalCount = await query.CountAsync(ct);
        var items = await query
            .OrderByDescending(j => j.CreatedAt)
            .Skip((page - 1) * size)
            .Take(size)
            .Select(j => new PrintJobDto(j.Id, j.BranchId, j.PrinterId, j.TemplateId, j.TicketId, j.TerminalId, j.Status,
                j.ErrorMessage, j.RetryCount, j.Priority, j.CreatedAt, j.SentAt, j.CompletedAt,
                null, j.OriginTerminalId, null, j.MovedFromPrinterId, null, null, j.CopyNumber,
                j.IssuanceId, null, j.SupersededAt != null, j.DeliveryUncertain))
            .ToListAsync(ct);

        return new PagedResult<PrintJobDto>(items, totalCount, page, size);
    }
}
