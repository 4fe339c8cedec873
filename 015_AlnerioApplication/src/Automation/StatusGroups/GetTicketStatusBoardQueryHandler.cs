using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Queries;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Common;
using Alnerio.Domain.Customers.Aggregates;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.POS.Enums;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>
/// Reads a ticket group's <b>control board</b>: one column per state, in the
/// group's own order, each holding the day's tickets resting in it.
///
/// <para>
/// Two kinds of group, one read model. A money group (<see cref="MoneyGroup"/>)
/// places each ticket by the operator status the POS screen shows. A custom group
/// places each ticket by the chip it carries for one of the group's states, and its
/// card carries the chips too.
/// </para>
///
/// <para>
/// Every card holds the summary <see cref="TicketSummaries"/> projects, the same
/// ticket projection the POS grid uses. The card's customer and entity facts are read
/// in a second query and joined in memory.
/// </para>
/// </summary>
public class GetTicketStatusBoardQueryHandler
    : IRequestHandler<GetTicketStatusBoardQuery, TicketStatusBoardDto>
{
    /// <summary>
    /// The fetch is bounded. One extra row tells “exactly full” (all there) from
    /// “cut off” (some not shown).
    /// </summary>
    public const int MaxTickets = 500;

    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly IBusinessCalendarProvider _calendar;

    /// <summary>Initializes the handler.</summary>
    public GetTicketStatusBoardQueryHandler(
        ITenantDbContext db,
        ICurrentTenantService tenant,
        IBusinessCalendarProvider calendar)
    {
        _db = db;
        _tenant = tenant;
        _calendar = calendar;
    }

    /// <summary>Produces the board.</summary>
    public async Task<TicketStatusBoardDto> Handle(
        GetTicketStatusBoardQuery request,
        CancellationToken ct)
    {
        var tenantId = _tenant.TenantId;

        // An empty group id names the money group; any other id must be one of
        // this tenant's groups.
        var groupId = request.GroupId;
        var money = groupId == Guid.Empty;
        TicketStatusGroupDto? group;
        if (money)
        {
            group = await MoneyGroup.LoadAsync(_db, tenantId, ct);
        }
        else
        {
            group = (await TicketStatusQueries.LoadGroupsAsync(
                    _db,
                    g => g.Id == groupId && g.TenantId == tenantId,
                    false,
                    ct))
                .FirstOrDefault()
                ?? throw new NotFoundException("TicketStatusGroup", groupId);
        }

        // Checked for both kinds of group, so a hidden money group also has no board.
        if (!group.IsActive)
        {
            // A hidden group is a configuration no automation is running, and a panel
            // showing its states as the day's work would suggest otherwise.
            throw new DomainException(
                "TICKET_STATUS_GROUP_NOT_APPLICABLE",
                "This status group is hidden, so it has no board.");
        }

        // "Today" means the business's calendar, never the server's: a tenant
        // otherwise reads its own Monday's activity as Sunday evening's.
        var calendar = await _calendar.GetAsync(ct);
        var today = calendar.Today();
        // The range covers the whole business day in UTC, with an exclusive upper bound so a
        // ticket made at the next day's first instant is not counted twice.
        var (fromUtc, toUtcExclusive) = calendar.RangeUtc(today, today);

        // Today's tickets, plus earlier ones that are still unsettled.
        var q = _db.Tickets.AsNoTracking()
            .Where(t => (t.TenantId == tenantId
                         && t.CreatedAt >= fromUtc && t.CreatedAt < toUtcExclusive)
                        || (t.TenantId == tenantId
                            && (t.State == "New" || t.State == "Open" || t.State == "Locked"
                                || t.State == "Paid")
                            && t.CreatedAt < fromUtc));

        // Branch: an explicit one wins, else the caller's.
        var branchId = request.BranchId ?? _tenant.BranchId;
        // Without an explicit or caller branch, the board spans every branch of the tenant.
        if (branchId.HasValue)
        {
            var b = branchId.Value;
            q = q.Where(t => t.BranchId == b);
        }

        if (money)
        {
            // The money board shows no voided tickets.
            q = q.Where(t => t.State != "Voided");
        }
        else
        {
            // A custom board keeps only tickets that carry a chip from this group, so tickets
            // without one are never fetched or counted toward the cap.
            q = TicketStatusChips.Filter(q, _db, groupId, null, false);
        }

        // Asks for one row past the cap so a full board and a cut-off board can be told apart; the
        // ordering and the fromUtc argument come from the shared POS projection.
        var tickets = await TicketSummaries.ProjectPageAsync(
            _db, q, 0, MaxTickets + 1, ct, true, fromUtc);
        var truncated = tickets.Count > MaxTickets;
        if (truncated)
        {
            // Keeps exactly MaxTickets rows once the extra probe row has shown the board is cut
            // off; e.g. 501 fetched leaves 500 and Truncated true, while exactly 500 fetched means
            // nothing was cut.
            tickets.RemoveRange(MaxTickets, tickets.Count - MaxTickets);
        }

        // Where each ticket rests: its first chip that names a state of this group.
        // A tag from any other group the ticket also carries is nobody's column
        // here — it shows on the card, which already carries every chip.
        //
        // The money board has no chips: its column is the operator status the POS
        // screen shows, so a ticket rests in the group state whose code that is. The
        // projected code is the operator's own when it is set, so it is what this
        // reads, falling back to the ticket's fixed state.
        var stateOf = new Dictionary<Guid, Guid>();
        if (money)
        {
            foreach (var t in tickets)
            {
                // The operator's money status wins when set; otherwise the ticket's fixed state
                // name is matched against the group's state codes. A ticket whose status matches
                // no state gets no column and appears nowhere on the board.
                var shown = t.Money?.State ?? t.State.ToString();
                var state = group.States.FirstOrDefault(s => s.Code == shown);
                if (state is not null)
                {
                    stateOf[t.Id] = state.Id;
                }
            }
        }
        else
        {
            foreach (var t in tickets)
            {
                // A ticket with no chips is treated as carrying none, and one without a chip from
                // this group gets no column here.
                var chip = (t.Statuses ?? [])
                    .FirstOrDefault(c => c.GroupId == groupId);
                if (chip is not null)
                {
                    stateOf[t.Id] = chip.StateId;
                }
            }
        }

        // States that hold at least one of the board's tickets.
        var held = stateOf.Values.ToHashSet();
        var ids = tickets.Select(t => t.Id).ToList();

        // Card facts come from a second query over only the kept ids, so the cap also bounds this
        // read; the results are keyed by ticket id for the in-memory join below.
        var factsOf = (await _db.Tickets.AsNoTracking()
                .Where(t => ids.Contains(t.Id))
                .Select(t => new
                {
                    t.Id,
                    t.CustomerName,
                    CustomerPhone = _db.Customers
                        .Where(c => (Guid?)c.Id == t.CustomerId)
                        .Select(c => c.Phone)
                        .FirstOrDefault(),
                    t.Details.DeliveryAddress,
                    EntryEntityName = _db.TicketEntityLinks
                        .Where(l => l.TicketId == t.Id
                                    && (Guid?)l.Id == t.EntryEntityLinkId)
                        .Select(l => l.EntityName)
                        .FirstOrDefault(),
                    // Otherwise the first linked entity, by type name, then id.
                    FirstEntityName = _db.TicketEntityLinks
                        .Where(l => l.TicketId == t.Id)
                        .OrderBy(l => l.EntityTypeName)
                        .ThenBy(l => l.Id)
                        .Select(l => l.EntityName)
                        .FirstOrDefault()
                })
                .ToListAsync(ct))
            .ToDictionary(f => f.Id);

        // On the money board the Voided state never gets a column, matching the filter that keeps
        // voided tickets out of the fetch.
        var columns = group.States
            .Where(s => !money || s.Code != "Voided")
            // Hidden states keep their column while the board still holds something
            // in them; an empty hidden state is left out.
            .Where(s => s.IsActive || held.Contains(s.Id))
            .Select(state => new TicketStatusBoardColumnDto(
                State: state,
                Tickets: tickets
                    .Where(t => stateOf.TryGetValue(t.Id, out var id) && id == state.Id)
                    .Select(t => factsOf.TryGetValue(t.Id, out var f)
                        ? new TicketStatusBoardCardDto(
                            Ticket: t,
                            CustomerName: Blank(f.CustomerName),
                            CustomerPhone: Blank(f.CustomerPhone),
                            DeliveryAddress: Blank(f.DeliveryAddress),
                            EntityName: Blank(f.EntryEntityName) ?? Blank(f.FirstEntityName),
                            EarlierDay: t.CreatedAt < fromUtc)
                        : new TicketStatusBoardCardDto(
                            Ticket: t,
                            CustomerName: null,
                            CustomerPhone: null,
                            DeliveryAddress: null,
                            EntityName: null,
                            EarlierDay: t.CreatedAt < fromUtc))
                    .ToList()))
            .ToList();

        return new TicketStatusBoardDto(
            Group: group with { States = group.States.Where(s => s.IsActive).ToList() },
            Columns: columns,
            Truncated: truncated,
            TimeZone: calendar.IanaZoneId());
    }

    // Blank facts read as absent: a card has no use for an empty string.
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;
}
