/*
 * Allocates the next ticket number for the current tenant by choosing a numerator, reading its
 * prefix, pad width and reset policy, and adding one to the last number stored for that numerator
 * and business period. NextAsync builds the period key from the tenant's business calendar.
 * RetryAsync keeps the numerator and period from an earlier allocation and reads the latest number
 * again. IsNumberingCollision passes a save failure to the injected collision detector.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS;
using Alnerio.Domain.POS.Services;
using Alnerio.Domain.Settings;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Application.Common.Time;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.POS.Services;

public class TicketNumberAllocator : ITicketNumberAllocator
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ITicketRepository _tickets;
    private readonly INumberingCollisionDetector _collisions;

    public TicketNumberAllocator(ICurrentTenantService tenant, ITenantDbContext db, ITicketRepository tickets, INumberingCollisionDetector collisions)
    {
        _tenant = tenant;
        _db = db;
        _tickets = tickets;
        _collisions = collisions;
    }

    public async Task<AllocatedTicketNumber> NextAsync(Guid ticketTypeId, Guid? numeratorOverride, CancellationToken ct)
    {
        // Precedence is the override, then the ticket type's numerator, then the default. A ticket
        // type not found for this tenant, or one with no numerator, falls through to the default.
        var numeratorId = numeratorOverride
            ?? await _db.TicketTypes
                .Where(tt => tt.Id == ticketTypeId && tt.TenantId == _tenant.TenantId)
                .Select(tt => tt.TicketNumeratorId)
                .FirstOrDefaultAsync(ct)
            ?? WellKnownNumerators.DefaultId;

        var sequence = await _db.TicketNumerators
            .Where(n => n.Id == numeratorId && n.TenantId == _tenant.TenantId)
            .Select(n => new { n.Prefix, n.PadWidth, n.ResetPolicy })
            .FirstOrDefaultAsync(ct);
        // Numerator lookups filter by tenant, so a numerator id belonging to another tenant is
        // treated as not found.
        if (sequence == null)
        {
            throw new DomainException("NUMERATOR_NOT_FOUND", $"Ticket numerator {numeratorId} was not found. The tenant's default numerator is missing.");
        }

        // The period key is the tenant's local business date under its day-boundary offset,
        // never the UTC calendar date.
        var now = DateTime.UtcNow;
        var (timeZone, businessDayOffsetHours) = await BusinessCalendar.EffectiveSettingsAsync(_db, _tenant.TenantId, now, ct);
        var periodKey = BusinessDay.PeriodKeyFor(now, timeZone, businessDayOffsetHours, sequence.ResetPolicy);
        // The number is the last stored value plus one rather than a counter kept on the
        // numerator. With a last value of 41 the result is 42, shown with the numerator's prefix
        // and pad width.
        var last = await _tickets.GetLastNumberAsync(_tenant.TenantId, numeratorId, periodKey, ct);
        var number = last + 1;

        return new AllocatedTicketNumber(number, TicketNumberFormat.Display(sequence.Prefix, sequence.PadWidth, number), numeratorId, periodKey);
    }

    public async Task<AllocatedTicketNumber> RetryAsync(AllocatedTicketNumber previous, CancellationToken ct)
    {
        var sequence = await _db.TicketNumerators
            .Where(n => n.Id == previous.NumeratorId && n.TenantId == _tenant.TenantId)
            .Select(n => new { n.Prefix, n.PadWidth })
            .FirstOrDefaultAsync(ct);
        if (sequence == null)
        {
            throw new DomainException("NUMERATOR_NOT_FOUND", $"Ticket numerator {previous.NumeratorId} was not found.");
        }
        // The earlier period key is reused even if the business day has changed since, so a retry
        // stays in the same period as the first attempt.
        var last = await _tickets.GetLastNumberAsync(_tenant.TenantId, previous.NumeratorId, previous.PeriodKey, ct);
        var number = last + 1;
        // The with expression keeps NumeratorId and PeriodKey and replaces only the number and its
        // display text.
        return previous with { Number = number, DisplayNumber = TicketNumberFormat.Display(sequence.Prefix, sequence.PadWidth, number) };
    }

    public bool IsNumberingCollision(DbUpdateException exception)
    {
        return _collisions.IsNumberingCollision(exception);
    }
}
