using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Automation.Enums;

using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>
/// Seeds a ticket's starting per-group status values.
///
/// Every status lives as a <see cref="TicketStatusValue"/> row — one per <see cref="TicketStateGroup"/> that carries
/// statuses for the ticket's type — staged together with its matching <see cref="TicketStatusHistory"/> row. The
/// initial state of each such group comes from configuration.
/// </summary>
public class TicketStatusInitializer(ITenantDbContext db, TimeProvider clock)
{
    /// <summary>
    /// Adds one value + history pair per applicable state group, each at that group's initial state. The caller is
    /// responsible for staging the ticket and saving the changes; this only stages, mirroring the other commands.
    /// </summary>
    /// <param name="tenantId">The tenant owning the ticket. Threaded explicitly because the value rows hold it denormalised.</param>
    /// <param name="ticketId">The ticket being created.</param>
    /// <param name="ticketTypeId">The ticket's type — decides which state groups carry statuses for it.</param>
    /// <param name="userId">The member creating the ticket, or <see langword="null"/> for a system/automation rule.</param>
    /// <param name="ticketIsNew">
    /// <see langword="true"/> when <paramref name="ticketId"/> refers to a ticket that has no <see cref="TicketStatusValue"/>
    /// rows in the database yet — the common, fresh-creation path — so every applicable group can be seeded directly
    /// from config. Pass <see langword="false"/> only while re-seeding an existing ticket, where groups it already
    /// holds must be skipped; the method then reads the groups the ticket already has values for.
    /// </param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>
    /// The rows this call added, so a caller whose own subsequent save fails can <see cref="Detach"/> exactly them —
    /// the tracker holds other pending work too, which must not be discarded. <see cref="TicketStatusInitialRows.None"/>
    /// when no state-group config applies.
    /// </returns>
    public async Task<TicketStatusInitialRows> AddInitialValuesAsync(Guid tenantId, Guid ticketId, Guid ticketTypeId, Guid? userId, bool ticketIsNew, CancellationToken ct)
    {
        // Only link rows for this tenant and ticket type count; a type with no linked groups ends
        // the call before any state lookup.
        List<Guid> groupIds = await (
            from l in db.TicketStateGroupTicketTypes.AsNoTracking()
            where l.TenantId == tenantId && l.TicketTypeId == ticketTypeId
            select l.GroupId
        ).ToListAsync(ct);

        if (groupIds.Count == 0)
        {
            return TicketStatusInitialRows.None;
        }

        // The initial state of every applicable, active group.
        var initial = await (
            from g in db.TicketStateGroups.AsNoTracking()
            join s in db.TicketStateDefinitions.AsNoTracking() on g.Id equals s.GroupKey
            where groupIds.Contains(g.Id) && g.IsActive && s.IsInitial && s.IsActive
            select new { GroupId = g.Id, StateId = s.Id }
        ).ToListAsync(ct);

        // Linked groups may all be inactive or lack an active initial state; then nothing is
        // staged and the shared empty result is returned.
        if (initial.Count == 0)
        {
            return TicketStatusInitialRows.None;
        }

        // A just-created ticket has no status rows at all, so every applicable group gets the initial state and there
        // is nothing to skip. Only a re-seed (ticketIsNew = false) reads the groups the ticket already holds.
        HashSet<Guid> held = ticketIsNew
            ? []
            : (await (
                from v in db.TicketStatusValues.AsNoTracking()
                where v.TicketId == ticketId
                select v.GroupId
            ).ToListAsync(ct))
            .ToHashSet();

        // One timestamp is read before the loop so every value and history row from this call
        // carries the same instant.
        DateTime now = clock.GetUtcNow().UtcDateTime;

        var added = new List<TicketStatusValue>();
        var history = new List<TicketStatusHistory>();

        // DistinctBy: a backstop that keeps a single group from ever getting two value rows.
        foreach (var (groupId, stateId) in initial.Where(i => !held.Contains(i.GroupId)).DistinctBy(i => i.GroupId).Select(i => (i.GroupId, i.StateId)))
        {
            TicketStatusValue value = TicketStatusValue.Create(tenantId, ticketId, groupId, stateId, TicketStatusSource.Initial, userId, now);

            // The history entry has no previous state (null), marking it as the first status for
            // this group, and it shares the value row's timestamp and source.
            TicketStatusHistory entry = TicketStatusHistory.Create(tenantId, ticketId, groupId, null, stateId, TicketStatusSource.Initial, userId, now);

            // Rows are only added to the tracker here; nothing is saved, so the caller's save
            // commits them alongside the ticket.
            db.TicketStatusValues.Add(value);
            db.TicketStatusHistory.Add(entry);

            // Kept so the caller can detach exactly these rows if its own save later fails, instead of having the
            // service detach everything — the tracker holds other pending work too.
            added.Add(value);
            history.Add(entry);
        }

        return new TicketStatusInitialRows(added, history);
    }

    /// <summary>
    /// Detaches the value and history rows this initializer added after the caller's later save failed, so a retry
    /// composes cleanly.
    ///
    /// Only meant for rows <see cref="AddInitialValuesAsync"/> just created: those are not yet committed, so marking
    /// them <see cref="EntityState.Detached"/> cannot lose a value the database actually holds. <paramref name="added"/>
    /// is the <see cref="TicketStatusInitialRows"/> that method returned, so only those rows are ever touched.
    /// </summary>
    public void Detach(TicketStatusInitialRows added)
    {
        foreach (TicketStatusValue value in added.Values)
        {
            // Detaching an Added entity drops it from the pending insert, so the next save no
            // longer writes it; rows not listed in the record keep their tracked state.
            db.Entry(value).State = EntityState.Detached;
        }

        // History rows are detached separately because the record lists them apart from the value
        // rows; both lists must be cleared for a retry to re-add pairs without duplicates.
        foreach (TicketStatusHistory entry in added.History)
        {
            db.Entry(entry).State = EntityState.Detached;
        }
    }
}
