/*
 * Answers one host's poll with the current tenant's print jobs whose printer is on that host and
 * whose status is Queued or Sent, and maps each job with its template and printer settings into a
 * message. Rows are read without change tracking, since nothing is saved.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Queries;

public class GetPendingJobsQueryHandler : IRequestHandler<GetPendingJobsQuery, List<PrintJobMessage>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<GetPendingJobsQueryHandler> _logger;

    public GetPendingJobsQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<GetPendingJobsQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Jobs come back highest priority first, then oldest first: priorities 5 (10:00), 5 (09:00)
    /// and 1 come out as 5@09:00, 5@10:00, 1. Sent jobs keep matching on later polls.
    /// </summary>
    public async Task<List<PrintJobMessage>> Handle(GetPendingJobsQuery request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Getting pending print jobs for host {HostId}, tenant {TenantId}",
            request.HostId, _tenant.TenantId);

        // The local spooler polls per host. The printer's HostId is what
        // identifies which spooler should pick the job.
        var jobs = await _db.PrintJobs
            .AsNoTracking()
            .Include(j => j.Printer)
            .Include(j => j.Template)
            .Where(j =>
                j.TenantId == _tenant.TenantId &&
                j.Printer != null &&
                j.Printer.HostId == request.HostId &&
                (j.Status == "Queued" || j.Status == "Sent"))
            .OrderByDescending(j => j.Priority)
            .ThenBy(j => j.CreatedAt)
            .ToListAsync(ct);

        // A missing template gives empty content, and Printer needs no null check because the
        // query already excluded jobs without one.
        return jobs.Select(j => new PrintJobMessage(
            j.Id,
            j.Template?.Content ?? string.Empty,
            j.DataJson,
            j.Printer.Name,
            j.Printer.PaperWidth,
            j.Printer.HasCutter,
            j.Printer.HasCashDrawer)).ToList();
    }
}
