/*
 * Handle turns the requested dates into UTC bounds via the business calendar, filters the tenant's
 * audit rows by them, looks up names for the distinct user ids found, and formats one CSV line per
 * entry under a fixed header. The file name carries the calendar's today stamp.
 */
using System.Globalization;
using Alnerio.Application.Common;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Export;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.Common.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

// Audit log export as CSV: pulls the tenant audit rows inside the requested
// date range (via the shared BusinessCalendar.RangeUtc), joins the user
// display names with one extra query so no entry is rendered as a bare Guid,
// and hands a non-tracking snapshot to the shared CSV writer.

namespace Alnerio.Application.Export;

public sealed class ExportAuditLogQueryHandler : IRequestHandler<ExportAuditLogQuery, CsvFileDto> {
    /// <summary>
    /// Column order here must match the field order joined for each row below.
    /// </summary>
    private const string Header = "Id,UserId,UserName,Action,Payload,Timestamp";

    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;

    public ExportAuditLogQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar) {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
    }

    public async Task<CsvFileDto> Handle(ExportAuditLogQuery request, CancellationToken ct) {
        BusinessCalendar calendar = await _calendar.GetAsync(ct);
        (DateTime? fromUtc, DateTime? toExclusiveUtc) = calendar.RangeUtc(request.From, request.To);

        IQueryable<AuditLogEntry> query = _db.AuditLog.AsNoTracking()
            .Where(a => a.TenantId == _tenant.TenantId);

        // A null bound leaves that side of the range open, so with neither bound every row of the
        // tenant is exported.
        if (fromUtc.HasValue) {
            query = query.Where(a => a.Timestamp >= fromUtc.Value);
        }

        if (toExclusiveUtc.HasValue) {
            // Strict less-than keeps the upper bound itself out of the export.
            query = query.Where(a => a.Timestamp < toExclusiveUtc.Value);
        }

        // Ordering by Id after Timestamp makes rows with equal timestamps come out in a stable
        // order.
        List<AuditLogEntry> entries = await query.OrderBy(a => a.Timestamp).ThenBy(a => a.Id).ToListAsync(ct);

        List<Guid> userIds = entries.Select(a => a.UserId).Distinct().ToList();
        Dictionary<Guid, string> userNames = await _db.UserProfiles.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        // A user id with no profile row gets an empty name column rather than failing; free-text
        // columns go through Escape while id and date columns use fixed formatting.
        IEnumerable<string> rows = entries.Select(a =>
            string.Join(
                ",",
                a.Id.ToString(CultureInfo.InvariantCulture),
                ExportFormat.Id(a.UserId),
                CsvExport.Escape(userNames.TryGetValue(a.UserId, out string? name) ? name : string.Empty),
                CsvExport.Escape(a.Action),
                CsvExport.Escape(a.Payload),
                ExportFormat.Date(a.Timestamp)));

        byte[] bytes = CsvExport.Build(Header, rows);
        BusinessCalendar stamp = await _calendar.GetAsync(ct);
        return new CsvFileDto(bytes, $"audit-log-{stamp.TodayStamp()}.csv");
    }
}
