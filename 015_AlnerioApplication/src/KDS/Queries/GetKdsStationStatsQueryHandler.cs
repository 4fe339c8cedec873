/*
 * Finds the tickets at one station that are in the Served state and were served since the current
 * business day began, then reports their count with two averages in seconds. The calendar provider
 * is awaited first because the day boundary comes from it. The database returns only the
 * CreatedAt, StartedAt and ServedAt columns.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Domain.KDS.Enums;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.KDS.Queries;

/// <summary>
/// Computes avg served-time and avg prep-time for a station, scoped to the
/// current business day. Only the timestamp columns are loaded; the TimeSpan
/// math is done in memory.
/// </summary>
public class GetKdsStationStatsQueryHandler : IRequestHandler<GetKdsStationStatsQuery, KdsStationStatsDto>
{
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;

    public GetKdsStationStatsQueryHandler(ITenantDbContext db, IBusinessCalendarProvider calendar)
    {
        _db = db;
        _calendar = calendar;
    }

    public async Task<KdsStationStatsDto> Handle(GetKdsStationStatsQuery request, CancellationToken ct)
    {
        var calendar = await _calendar.GetAsync(ct);
        // todayStart is the UTC instant at which the calendar's current business day starts, so
        // tickets served earlier are not counted.
        var todayStart = calendar.StartUtc(calendar.Today());

        var rows = await _db.KdsTickets
            .AsNoTracking()
            .Where(t => t.StationId == request.StationId
                        && t.State == KdsTicketState.Served
                        && t.ServedAt >= todayStart)
            .Select(t => new { t.CreatedAt, t.StartedAt, t.ServedAt })
            .ToListAsync(ct);

        var count = rows.Count;
        // A row with no ServedAt is skipped, and DefaultIfEmpty(0) keeps Average from throwing if
        // no row is left.
        var avgServed = count > 0
            ? rows.Where(r => r.ServedAt is { } sa)
                  .Select(r => (r.ServedAt!.Value - r.CreatedAt).TotalSeconds)
                  .DefaultIfEmpty(0)
                  .Average()
            : 0;
        // Tickets that were never started are skipped, not counted as zero: rows started 60 s and
        // 120 s after creation plus one unstarted row give 90.
        var avgPrep = count > 0
            ? rows.Where(r => r.StartedAt is not null)
                  .Select(r => (r.StartedAt!.Value - r.CreatedAt).TotalSeconds)
                  .DefaultIfEmpty(0)
                  .Average()
            : 0;

        // count includes every matched row, even rows that either average skipped.
        return new KdsStationStatsDto(count, avgServed, avgPrep);
    }
}
