using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Enums;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>Resolves a ticket's money-holdback facts: the main group and its close_on_status. A group only gives a
/// close_on_status while the ticket's current state in that group does not already hold.</summary>
public static class TicketCloseHold
{
    /// <summary>The close_on_status the ticket's groups give it, or null when the ticket does not carry one.</summary>
    public static async Task<TicketCloseOnStatusDto?> ForTicketAsync(ITenantDbContext db, Guid ticketId, CancellationToken ct)
        => (await FactsAsync(db, ticketId, ct)).CloseOnStatus;

    /// <summary>Same, for a ticket the caller already loaded (saves the id lookup).</summary>
    public static async Task<TicketCloseOnStatusDto?> ForTicketAsync(
        ITenantDbContext db, Guid ticketId, Guid ticketTypeId, string ticketState, CancellationToken ct)
    {
        var groups = await TicketApplicableGroups.LoadAsync(db, ticketId, ticketTypeId, ct, false);
        return From(ticketState, groups).CloseOnStatus;
    }

    /// <summary>
    /// Loads only State and TicketTypeId, untracked, so the lookup changes nothing in the context.
    /// </summary>
    public static async Task<TicketHoldFacts> FactsAsync(ITenantDbContext db, Guid ticketId, CancellationToken ct)
    {
        var basics = await db.Tickets.AsNoTracking().Where(t => t.Id == ticketId)
            .Select(t => new { t.State, t.TicketTypeId }).FirstOrDefaultAsync(ct);
        // An unknown ticket id yields no main group and no close_on_status rather than throwing.
        if (basics is null) return new TicketHoldFacts(null, null);
        var groups = await TicketApplicableGroups.LoadAsync(db, ticketId, basics.TicketTypeId, ct, false);
        return From(basics.State, groups);
    }

    /// <summary>The decision from already-loaded groups. A locked ticket doesn't evaluate a close. Main groups come
    /// first; the first group that has a hold status and whose current state doesn't already hold gives the
    /// close_on_status.</summary>
    public static TicketHoldFacts From(string ticketState, IReadOnlyList<ApplicableGroup> groups)
    {
        // When several groups are main, the first one in the loaded order wins.
        var mainGroupId = groups.FirstOrDefault(g => g.IsMain)?.Group.Id;
        // The main group id is still reported for a locked ticket; only the close_on_status is
        // withheld.
        if (ticketState is "Closed" or "Voided")
            return new TicketHoldFacts(mainGroupId, null);

        TicketCloseOnStatusDto? closeOnStatus = null;
        // OrderByDescending on a bool puts main groups (true) before the rest; the sort is stable,
        // so groups keep their loaded order within each side.
        foreach (var g in groups.OrderByDescending(g => g.IsMain))
        {
            var pick = StatusEffectPicks.Pick(g.States, StatusMoneyEffect.ClosesTicket);
            // A group with a hold status is skipped when its current state already holds, so the
            // next group gets a chance; if every group holds or has no pick, the result stays
            // null.
            if (pick is not null && !StatusEffectPicks.HoldsAny(g.States, g.CurrentStateId, StatusMoneyEffect.ClosesTicket))
            {
                closeOnStatus = new TicketCloseOnStatusDto(g.Group.Id, pick.Id, pick.Name, pick.DisplayNameAr, pick.DisplayNameEn);
                break;
            }
        }
        return new TicketHoldFacts(mainGroupId, closeOnStatus);
    }
}
