using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Common;
using Alnerio.Domain.Automation;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Automation.Enums;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Enums;
using Alnerio.Domain.Settings.Entities;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>
/// Creates, updates and deletes custom ticket status groups together with their states, transitions
/// and ticket-type links. Each method calls <see cref="SaveAsync"/> once.
/// </summary>
public class TicketStatusGroupStore(
    ITenantDbContext db,
    ICurrentTenantService tenant,
    TimeProvider clock,
    ITicketStatusCollisionDetector collision)
{
    private readonly ITenantDbContext db = db;
    private readonly ICurrentTenantService tenant = tenant;
    private readonly TimeProvider clock = clock;
    private readonly ITicketStatusCollisionDetector collision = collision;

    public Task<TicketStatusGroupDto> CreateAsync(TicketStatusGroupInput input, CancellationToken ct)
        => CreateAsync(input, bootstrapKey: null, ct);

    /// <summary>
    /// Creates a group with its states and transitions. When the request makes the group the main
    /// group of any ticket type, the work runs in a transaction. An active group gives every open
    /// ticket of its types its initial state (<see cref="BackfillLiveTicketsAsync"/>).
    /// </summary>
    public async Task<TicketStatusGroupDto> CreateAsync(TicketStatusGroupInput input, string? bootstrapKey, CancellationToken ct)
    {
        // A transaction is opened only when main flags are claimed, because
        // ClearOtherMainFlagsAsync runs ExecuteUpdate at once, outside SaveChanges; without one, a
        // failed save would leave other groups' flags cleared.
        var tx = input.MainForTicketTypeIds is { Count: > 0 }
            ? await StoreTransactions.BeginOrJoinAsync(db, ct)
            : null;
        try
        {
            var group = await StageCreateAsync(db, tenant.TenantId, tenant.UserId, clock.GetUtcNow().UtcDateTime,
                input, bootstrapKey, ct);
            await SaveAsync(group.Code, ct);
            if (tx is not null)
                await tx.CommitAsync(ct);

            return await TicketStatusQueries.LoadGroupAsync(db, group.Id, ct);
        }
        finally
        {
            if (tx is not null)
                await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Stages a new status group — the group row with its states and transitions, plus a backfill of
    /// any ticket already open in the types the group applies to — but does not save.
    /// Split from <see cref="CreateAsync"/> so a caller that already holds a transaction can stage a
    /// group inside it.
    /// </summary>
    public static async Task<TicketStateGroup> StageCreateAsync(
        ITenantDbContext db, Guid tenantId, Guid? userId, DateTime now,
        TicketStatusGroupInput input, string? bootstrapKey, CancellationToken ct)
    {
        var typeIds = input.TicketTypeIds.Distinct().ToList();
        await EnsureTicketTypesAsync(db, typeIds, ct);

        var taken = await db.TicketStateGroups
            .AsNoTracking()
            .Where(g => g.TenantId == tenantId)
            .Select(g => g.Code)
            .ToListAsync(ct);
        // "money" is refused even though it is added to the taken codes below, so a caller gets
        // the reserved-code error instead of a duplicate-code error.
        if (string.Equals(input.Code?.Trim(), "money", StringComparison.Ordinal))
            throw new DomainException("STATUS_GROUP_CODE_RESERVED", "This code is reserved for the payment status.")
            { Details = new { code = "money" } };

        // Taken codes are read with no lock, so two creations at once can both pass this check;
        // the unique code index then fails the save, and SaveAsync reports it as
        // STATUS_CODE_DUPLICATE.
        var code = ResolveCode(input.Code, input.NameEn, [.. taken, "money"], "group");
        var group = TicketStateGroup.Create(
            tenantId, code, input.NameAr, input.NameEn, input.SortOrder, bootstrapKey);
        // An inactive group is a detail edited afterward, not part of its birth; such a group
        // backfills no tickets below.
        if (!input.IsActive)
            group.Update(input.NameAr, input.NameEn, input.SortOrder, input.IsActive);

        db.TicketStateGroups.Add(group);
        var states = BuildStates(tenantId, group.Id, input.States, [], out var created);
        db.TicketStateDefinitions.AddRange(created);
        db.TicketStateTransitions.AddRange(BuildTransitions(
            tenantId, group.Id, input.Transitions ?? [], states));

        var mainFor = MainForOf(input, typeIds);
        if (mainFor is { Count: > 0 })
            await ClearOtherMainFlagsAsync(db, tenantId, group.Id, mainFor, ct);
        foreach (var typeId in typeIds)
            db.TicketStateGroupTicketTypes.Add(TicketStateGroupTicketType.Create(
                tenantId, group.Id, typeId, mainFor?.Contains(typeId) ?? false));

        if (group.IsActive)
            await BackfillLiveTicketsAsync(db, tenantId, userId, now, group.Id,
                states.Single(s => s.IsInitial).Id, typeIds, ct);
        return group;
    }

    /// <summary>
    /// Updates a group, its states, its transitions and its ticket-type links, and returns the group
    /// as saved. When open tickets hold a state whose money effect this save changes,
    /// <paramref name="heldTicketsAffected"/> is given their count, computed before the save.
    /// </summary>
    public async Task<TicketStatusGroupDto> UpdateAsync(Guid groupId, TicketStatusGroupInput input,
        CancellationToken ct, Action<int>? heldTicketsAffected = null)
    {
        var group = await LoadCustomGroupAsync(groupId, ct);
        var typeIds = input.TicketTypeIds.Distinct().ToList();
        await EnsureTicketTypesAsync(db, typeIds, ct);
        var mainFor = MainForOf(input, typeIds);

        // Same reason as in CreateAsync: the set-based flag clearing writes before SaveAsync, so
        // it must share a transaction with the save.
        var tx = mainFor is { Count: > 0 }
            ? await StoreTransactions.BeginOrJoinAsync(db, ct)
            : null;
        try
        {
            var activating = !group.IsActive && input.IsActive;
            group.Update(input.NameAr, input.NameEn, input.SortOrder, input.IsActive);
            var existing = await db.TicketStateDefinitions.Where(s => s.GroupKey == groupId).ToListAsync(ct);
            var kept = input.States.Where(s => s.StatusStateId is not null).Select(s => s.StatusStateId!.Value).ToHashSet();

            // The held-effect check compares the request against the states as loaded, before
            // BuildStates updates them, so the count reflects the money effects tickets hold right
            // now.
            var heldDelta = await EnsureHeldEffectChangeConfirmedAsync(input, existing, ct);
            if (heldDelta > 0)
                heldTicketsAffected?.Invoke(heldDelta);

            var removed = existing.Where(s => !kept.Contains(s.Id)).ToList();
            if (removed.Count > 0)
            {
                await EnsureRemovableAsync(groupId, removed, ct);
                db.TicketStateDefinitions.RemoveRange(removed);
            }

            var states = BuildStates(tenant.TenantId, groupId, input.States,
                existing.Except(removed).ToList(), out var created);
            db.TicketStateDefinitions.AddRange(created);

            var transitions = await db.TicketStateTransitions
                .Where(t => t.GroupKey == groupId).ToListAsync(ct);
            // Transitions are replaced wholesale rather than diffed; BuildTransitions checks them
            // against the states as the request leaves them, so a transition to a removed state is
            // refused.
            db.TicketStateTransitions.RemoveRange(transitions);
            db.TicketStateTransitions.AddRange(BuildTransitions(
                tenant.TenantId, groupId, input.Transitions ?? [], states));

            var links = await db.TicketStateGroupTicketTypes.Where(l => l.GroupId == groupId).ToListAsync(ct);
            // Links for types the request leaves out are dropped; links for types it keeps stay,
            // with their main flag handled below.
            db.TicketStateGroupTicketTypes.RemoveRange(links.Where(l => !typeIds.Contains(l.TicketTypeId)));
            var addedTypes = typeIds.Except(links.Select(l => l.TicketTypeId)).ToList();

            if (mainFor is { Count: > 0 })
                await ClearOtherMainFlagsAsync(db, tenant.TenantId, groupId, mainFor, ct);
            // A null MainForTicketTypeIds leaves existing main flags untouched; an empty list
            // clears this group's main flag on every type it keeps.
            if (mainFor is not null)
                foreach (var link in links.Where(l => typeIds.Contains(l.TicketTypeId)))
                    link.SetMain(mainFor.Contains(link.TicketTypeId));
            foreach (var typeId in addedTypes)
                db.TicketStateGroupTicketTypes.Add(TicketStateGroupTicketType.Create(
                    tenant.TenantId, groupId, typeId, mainFor?.Contains(typeId) ?? false));

            // On activation every linked type is backfilled; an already active group backfills
            // only the newly linked types, since tickets of its older types were given a state
            // when those types were linked or the group was activated.
            if (group.IsActive)
                await BackfillLiveTicketsAsync(db, tenant.TenantId, tenant.UserId, clock.GetUtcNow().UtcDateTime,
                    groupId, states.Single(s => s.IsInitial).Id,
                    activating ? typeIds : addedTypes, ct);
            await SaveAsync(group.Code, ct);
            if (tx is not null)
                await tx.CommitAsync(ct);

            return await TicketStatusQueries.LoadGroupAsync(db, groupId, ct);
        }
        finally
        {
            if (tx is not null)
                await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Counts the open tickets holding an existing state whose money effect the request changes; a
    /// state sent without an effect keeps its own. A positive count without
    /// <c>ConfirmHeldEffectChange</c> is refused with <c>TICKET_STATUS_EFFECT_HELD</c>; otherwise the
    /// count is returned.
    /// </summary>
    private async Task<int> EnsureHeldEffectChangeConfirmedAsync(
        TicketStatusGroupInput input, List<TicketStateDefinition> existing, CancellationToken ct)
    {
        // A state sent without a money effect keeps its stored one, so only a sent, different
        // effect counts as a change and needs confirmation when tickets hold that state.
        var ids = input.States.Where(i => i.StatusStateId is not null)
            .Select(i => (Input: i, Existing: existing.FirstOrDefault(s => s.Id == i.StatusStateId)))
            .Where(x => x.Existing is not null && x.Input.MoneyEffect is not null && x.Existing.MoneyEffect != x.Input.MoneyEffect)
            .Select(x => x.Existing!).ToList();

        if (ids.Count == 0)
            return 0;
        var heldIds = ids.Select(s => s.Id).ToList();

        // Only values on tickets that are neither Closed nor Voided are counted; finished tickets
        // keep their effect history without asking for confirmation.
        var held = await db.TicketStatusValues.AsNoTracking()
            .Where(v => heldIds.Contains(v.StateId)
                && db.Tickets.Any(t => t.Id == v.TicketId
                    && t.State != TicketState.Closed.ToString() && t.State != TicketState.Voided.ToString()))
            .CountAsync(ct);

        if (held > 0 && !input.ConfirmHeldEffectChange)
            throw new DomainException("TICKET_STATUS_EFFECT_HELD",
                $"{held} open ticket(s) hold a status whose money effect this save changes. Confirm to save.")
            {
                Details = new
                {
                    count = held,
                    statuses = ids.Select(s => new { s.Name, s.DisplayNameAr, s.DisplayNameEn }).ToList()
                }
            };
        return held;
    }

    /// <summary>
    /// Which of the request's types the group is to be the <i>main</i> of — <c>null</c> when the
    /// request expresses no opinion (see <see cref="TicketStateGroupTicketType.IsMain"/>) — with a
    /// type the group does not apply to rejected.
    /// </summary>
    private static List<Guid>? MainForOf(TicketStatusGroupInput input, List<Guid> typeIds)
    {
        if (input.MainForTicketTypeIds is null)
            return null;

        // Duplicates are removed first, so a type listed twice is checked and stored once.
        var mainFor = input.MainForTicketTypeIds.Distinct().ToList();
        foreach (var id in mainFor)
            if (!typeIds.Contains(id))
                throw new DomainException("STATUS_GROUP_MAIN_TYPE_NOT_LINKED",
                    "A group can only be the main group of a ticket type it applies to.") { Details = new { ticketTypeId = id } };

        return mainFor;
    }

    /// <summary>
    /// Takes each of <paramref name="typeIds"/>' main-group status back off every other group — a
    /// type has at most one main group, so claiming it for <paramref name="groupId"/> un-claims it
    /// everywhere else. One set-based update regardless of how many types, or groups, the statement
    /// names.
    /// </summary>
    private static Task ClearOtherMainFlagsAsync(
        ITenantDbContext db, Guid tenantId, Guid groupId, List<Guid> typeIds, CancellationToken ct)
        => db.TicketStateGroupTicketTypes
            .Where(l => l.TenantId == tenantId && l.GroupId != groupId && l.IsMain && typeIds.Contains(l.TicketTypeId))
            .ExecuteUpdateAsync(u => u.SetProperty(l => l.IsMain, false), ct);

    /// <summary>Deletes a group no ticket has used; a used group can only be hidden.</summary>
    public async Task DeleteAsync(Guid groupId, CancellationToken ct)
    {
        var group = await LoadCustomGroupAsync(groupId, ct);
        // A group counts as used if any ticket has a history row or a current value in it; such a
        // group can only be made inactive.
        var used = await db.TicketStatusHistory.AnyAsync(h => h.GroupId == groupId, ct)
                   || await db.TicketStatusValues.AnyAsync(v => v.GroupId == groupId, ct);
        if (used)
            throw new DomainException("TICKET_STATUS_GROUP_IN_USE", "A status group tickets have used can only be hidden, never deleted.");

        // Transitions and states are removed before the group itself within the same save.
        var transitions = db.TicketStateTransitions;
        transitions.RemoveRange(await db.TicketStateTransitions.Where(t => t.GroupKey == groupId).ToListAsync(ct));
        var states = db.TicketStateDefinitions;
        states.RemoveRange(await db.TicketStateDefinitions.Where(s => s.GroupKey == groupId).ToListAsync(ct));
        db.TicketStateGroups.Remove(group);

        await SaveAsync(group.Code, ct);
    }

    private async Task<TicketStateGroup> LoadCustomGroupAsync(Guid groupId, CancellationToken ct)
    {
        // Guid.Empty stands for the built-in money group, which has no row of its own and is never
        // edited or deleted here.
        if (groupId == Guid.Empty)
            throw new DomainException("TICKET_STATUS_SYSTEM_GROUP", "The money states cannot be edited.");

        return await db.TicketStateGroups.FirstOrDefaultAsync(g => g.Id == groupId, ct)
               ?? throw new NotFoundException(nameof(TicketStateGroup), groupId);
    }

    /// <summary>
    /// Refuses to remove a state that a ticket has held or holds in this group; the first such
    /// state, by sort order then name, is reported.
    /// </summary>
    private async Task EnsureRemovableAsync(Guid groupId, List<TicketStateDefinition> removed, CancellationToken ct)
    {
        var ids = removed.Select(s => s.Id).ToList();
        // Both past history and current values count: a state any ticket has ever moved to can no
        // longer be deleted.
        var usedIds = await db.TicketStatusHistory.AsNoTracking()
            .Where(h => h.GroupId == groupId && ids.Contains(h.ToStateId))
            .Select(h => h.ToStateId).Distinct().ToListAsync(ct);
        usedIds.AddRange(await db.TicketStatusValues.AsNoTracking()
            .Where(v => v.GroupId == groupId && ids.Contains(v.StateId))
            .Select(v => v.StateId).Distinct().ToListAsync(ct));

        // Used states are reported in a fixed order, sort order then ordinal name, so the same
        // request always reports the same state.
        var firstUsed = removed.OrderBy(s => s.SortOrder).ThenBy(s => s.Name, StringComparer.Ordinal)
            .FirstOrDefault(s => usedIds.Contains(s.Id));
        if (firstUsed is not null)
            throw new DomainException("TICKET_STATUS_STATE_IN_USE", "A status a ticket has held can only be hidden, never deleted.")
            { Details = new { code = firstUsed.Name } };
    }

    /// <summary>
    /// The request's states in request order. An input naming an existing state updates it; any
    /// other input creates a new state, also returned through <paramref name="created"/>. Requested
    /// codes are resolved first, so codes derived from names avoid them.
    /// </summary>
    private static List<TicketStateDefinition> BuildStates(
        Guid tenantId, Guid groupId, IReadOnlyList<TicketStatusStateInput> inputs,
        List<TicketStateDefinition> existing, out List<TicketStateDefinition> created)
    {
        // Codes of states kept by this request start as taken; codes of removed states are not, so
        // a removed code can be reused by a new state in the same save.
        var taken = existing.Select(s => s.Name).ToList();
        var codes = new Dictionary<TicketStatusStateInput, string>(ReferenceEqualityComparer.Instance);
        // Requested codes are reserved in a first pass, so a code derived from a name in the
        // second pass cannot take a code another input asked for by name, whatever their order in
        // the request.
        foreach (var input in inputs.Where(i => i.StatusStateId is null && !string.IsNullOrWhiteSpace(i.Code)))
        {
            var code = ResolveCode(input.Code, input.NameEn, taken, "state");
            taken.Add(code);
            codes[input] = code;
        }

        var states = new List<TicketStateDefinition>();
        created = [];
        foreach (var input in inputs)
        {
            if (input.StatusStateId is { } id)
            {
                var state = existing.FirstOrDefault(s => s.Id == id)
                            ?? throw new DomainException("STATUS_STATE_NOT_FOUND", "A status in the request is not part of this group.")
                            { Details = new { id } };
                state.UpdateCustom(input.NameAr, input.NameEn, input.Color, input.IsInitial, input.IsTerminal,
                    input.SortOrder, input.IsActive, input.MoneyEffect);
                states.Add(state);
                continue;
            }

            if (!codes.TryGetValue(input, out var code))
            {
                code = ResolveCode(null, input.NameEn, taken, "state");
                taken.Add(code);
            }

            var fresh = TicketStateDefinition.CreateCustom(
                tenantId, groupId, code, input.NameAr, input.NameEn, input.Color,
                input.IsInitial, input.IsTerminal, input.SortOrder, moneyEffect: input.MoneyEffect ?? default);
            // Creation always yields an active state, so an inactive one is switched off right
            // after; the null money effect passed here is the one used for an update that leaves
            // the effect as it is.
            if (!input.IsActive)
                fresh.UpdateCustom(input.NameAr, input.NameEn, input.Color,
                    input.IsInitial, input.IsTerminal, input.SortOrder, isActive: false,
                    moneyEffect: null);
            created.Add(fresh);
            states.Add(fresh);
        }

        return states;
    }

    private static List<TicketStateTransition> BuildTransitions(
        Guid tenantId, Guid groupId, IReadOnlyList<TicketStatusTransitionInput> inputs,
        List<TicketStateDefinition> states)
    {
        var names = states.Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        var transitions = new List<TicketStateTransition>();
        // A repeated (from, to) pair is kept once instead of being refused.
        foreach (var input in inputs.DistinctBy(t => (t.FromCode, t.ToCode)))
        {
            // A transition from a state to itself is refused under the same error as an unknown
            // state.
            if (!names.Contains(input.FromCode) || !names.Contains(input.ToCode) || input.FromCode == input.ToCode)
                throw new DomainException("STATUS_TRANSITION_STATE_UNKNOWN", "A transition names a status that is not in this group.")
                { Details = new { input.FromCode, input.ToCode } };

            var permission = string.IsNullOrWhiteSpace(input.RequiredPermission)
                ? null
                : input.RequiredPermission;
            // A blank permission counts as no permission; any other value must be one of
            // Permission.All.
            if (permission is not null && !Permission.All.Contains(permission))
                throw new DomainException("STATUS_TRANSITION_PERMISSION_UNKNOWN", "A transition names an unknown permission.")
                { Details = new { permission } };

            transitions.Add(TicketStateTransition.CreateCustom(tenantId, groupId, input.FromCode, input.ToCode, permission));
        }

        return transitions;
    }

    /// <summary>
    /// Honors a requested code and only refuses what cannot be honored; never renames one to make
    /// room. Without a requested code, one is derived from the English name (or the fallback) and
    /// made unique among <paramref name="taken"/>.
    /// </summary>
    private static string ResolveCode(string? requested, string nameEn, List<string> taken, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(requested))
        {
            TicketStatusCodes.EnsureValid(requested);
            // A requested code already taken is refused, never renamed; only derived codes are
            // made unique.
            if (taken.Contains(requested, StringComparer.Ordinal))
                throw DuplicateCode(requested);
            return requested;
        }

        var derived = TicketStatusCodes.FromName(nameEn);
        // A name with nothing to derive from, such as an empty result, falls back to "group" or
        // "state" before being made unique.
        return TicketStatusCodes.Unique(derived.Length == 0 ? fallback : derived, taken);
    }

    private static DomainException DuplicateCode(string code)
        => new("STATUS_CODE_DUPLICATE", "That code is already used.") { Details = new { code } };

    private static async Task EnsureTicketTypesAsync(ITenantDbContext db, List<Guid> ids, CancellationToken ct)
    {
        // The ids were made distinct by the caller, so a missing type shows as a count lower than
        // the list's length; an empty list passes.
        var found = await db.TicketTypes.CountAsync(t => ids.Contains(t.Id), ct);
        if (found != ids.Count)
            throw new DomainException("STATUS_GROUP_TICKET_TYPE_NOT_FOUND", "A ticket type in the request does not exist.");
    }

    /// <summary>
    /// Gives every open ticket of <paramref name="typeIds"/> that holds no value in this group the
    /// group's initial state, recorded in its history as a system change.
    /// </summary>
    private static async Task BackfillLiveTicketsAsync(
        ITenantDbContext db, Guid tenantId, Guid? userId, DateTime now,
        Guid groupId, Guid initialStateId, List<Guid> typeIds, CancellationToken ct)
    {
        if (typeIds.Count == 0)
            return;

        // Only tickets that are neither Closed nor Voided and hold no value in this group yet are
        // picked, so running the backfill again for the same types adds nothing twice.
        var resting = await db.Tickets.AsNoTracking()
            .Where(t => typeIds.Contains(t.TicketTypeId) && t.State != TicketState.Closed.ToString()
                        && t.State != TicketState.Voided.ToString()
                        && !db.TicketStatusValues.Any(v => v.TicketId == t.Id && v.GroupId == groupId))
            .Select(t => t.Id)
            .ToListAsync(ct);

        foreach (var ticketId in resting)
        {
            // The value and the history row are added together, so each backfilled ticket has its
            // starting state recorded with no previous state.
            db.TicketStatusValues.Add(TicketStatusValue.Create(
                tenantId, ticketId, groupId, initialStateId, TicketStatusSource.System, userId, now));
            db.TicketStatusHistory.Add(TicketStatusHistory.Create(
                tenantId, ticketId, groupId, fromStateId: null, initialStateId,
                TicketStatusSource.System, userId, now));
        }
    }

    /// <summary>
    /// Saves the pending changes. A duplicate group code is reported as <c>STATUS_CODE_DUPLICATE</c>;
    /// a collision on a ticket's status value or on the status catalog is reported as a concurrency
    /// conflict a retry can cure.
    /// </summary>
    private async Task SaveAsync(string groupCode, CancellationToken ct)
    {
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (collision.IsDuplicateGroupCode(ex))
        {
            // Only the group code is reported, since a clash on the unique group-code index during
            // create is the case this catch covers.
            throw DuplicateCode(groupCode);
        }
        catch (DbUpdateException ex) when (collision.IsDuplicateValue(ex) || collision.IsDuplicateStatusCatalogRow(ex))
        {
            // A unique clash on a ticket's status value or on the catalog means another save won a
            // race; raising it as a concurrency exception lets callers treat it as a conflict that
            // can be retried.
            throw new DbUpdateConcurrencyException(ex.Message, ex);
        }
    }
}
