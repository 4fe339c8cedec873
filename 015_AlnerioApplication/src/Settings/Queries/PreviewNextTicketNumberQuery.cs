using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Domain.POS;
using Alnerio.Domain.POS.Services;
using Alnerio.Domain.Settings.Enums;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Queries;

/// <summary>
/// Backs the «معاينة الرقم التالي» on the ticket-numerator screen (US-064, الفجوة E).
/// The admin enters a prefix / padding / reset-policy and sees the number the next ticket
/// would get — without mutating any counter. When an existing numerator is editable the
/// request also carries its id so the policy is read off the row itself, because the
/// designer can lead the live row (a queued reset sits unapplied until the next Issue).
/// </summary>
public record PreviewNextTicketNumberQuery(
    Guid? NumeratorId,
    string Prefix,
    int PadWidth,
    NumeratorResetPolicy ResetPolicy) : IRequest<NumeratorPreviewDto>, IRequirePermission
{
    /// <summary>
    /// Previewing needs the same permission as managing ticket types.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}

public class PreviewNextTicketNumberQueryHandler : IRequestHandler<PreviewNextTicketNumberQuery, NumeratorPreviewDto>
{
    private ICurrentTenantService _tenant;
    private ITenantDbContext _db;
    private ITicketRepository _tickets;

    public PreviewNextTicketNumberQueryHandler(ICurrentTenantService tenant,
        ITenantDbContext db, ITicketRepository tickets)
    {
        _tenant = tenant;
        _db = db;
        _tickets = tickets;
    }

    public async Task<NumeratorPreviewDto> Handle(PreviewNextTicketNumberQuery request, CancellationToken ct)
    {
        // The persisted policy wins: a queued reset only lands on the next real Issue,
        // so after a policy change the form must show what will actually run, not what
        // the admin just asked for.
        var stored = request.NumeratorId is { } id
            ? await _db.TicketNumerators.AsNoTracking()
                .Where(n => n.Id == id && n.TenantId == _tenant.TenantId)
                .Select(n => new { n.Id, n.ResetPolicy, n.HasIssued })
                .FirstOrDefaultAsync(ct)
            : null;

        // A sequence that hasn't issued yet has nothing to carry over, so the *displayed*
        // policy applies; without a stored row the first number is just 1.
        var policy = stored is { HasIssued: true } ? stored.ResetPolicy : request.ResetPolicy;

        // Business-day window, whatever the policy (US-064): Manual/None's single period key
        // still follows the work date, so the preview must read the same window Issue will
        // use — otherwise it shows the last number across a midnight boundary.
        var now = DateTime.UtcNow;
        // Reads the tenant's business-day settings for this instant, so the preview uses the same
        // window Issue would.
        var (nightClose, hourEight) = await BusinessCalendar.EffectiveSettingsAsync(_db, _tenant.TenantId, now, ct);
        // The period key depends on the chosen policy and business day; it is both the counter
        // lookup key and part of the returned DTO.
        var periodKey = BusinessDay.PeriodKeyFor(now, nightClose, hourEight, policy);

        // With no stored numerator (new or not found for this tenant) there is no counter to read,
        // so last is 0 and the preview starts at 1.
        var last = stored is { } seq
            ? await _tickets.GetLastNumberAsync(_tenant.TenantId, seq.Id, periodKey, ct)
            : 0;
        // Only a preview: nothing is written, so two admins can see the same next number and Issue
        // may still hand out a different one.
        var next = last + 1;

        return new NumeratorPreviewDto(next,
            TicketNumberFormat.Display(request.Prefix, request.PadWidth, next), periodKey, policy);
    }
}
