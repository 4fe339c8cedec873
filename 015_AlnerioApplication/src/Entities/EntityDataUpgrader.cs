/*
 * Runs three one-off repairs on a tenant database. It deletes duplicate entity types that own no
 * data, returns 'Occupied' instances with no open ticket to their type's default state, and
 * rewrites custom-field JSON still stored in a legacy shape. UpgradeAsync runs these passes in a
 * fixed order. Each pass loads its own data and writes it straight away. An exception in one pass
 * therefore stops the passes after it, but what earlier passes wrote stays in place.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Domain.POS.Entities;

namespace Alnerio.Application.Entities;

public static class EntityDataUpgrader
{
    /// <summary>
    /// Matched exactly against CurrentState, and also used to reject a default state equal to it,
    /// since resetting to it would change nothing.
    /// </summary>
    private const string OccupiedState = "Occupied";

    public static async Task UpgradeAsync(ITenantDbContext db, ILogger logger, CancellationToken ct = default)
    {
        await RemoveDuplicateEntityTypesAsync(db, logger, ct);
        await ResetStuckOccupiedInstancesAsync(db, logger, ct);
        await RepairLegacyCustomFieldsAsync(db, logger, ct);
    }

    /// <summary>
    /// Folds custom-field definitions still stored in the legacy shape into
    /// the current one; rows already in the current shape are left alone by
    /// the helper.
    /// </summary>
    private static async Task RepairLegacyCustomFieldsAsync(
        ITenantDbContext db, ILogger logger, CancellationToken ct)
    {
        // Loaded with tracking, because the changes below are saved through the change tracker
        // rather than a bulk update.
        var types = await db.EntityTypes.ToListAsync(ct);
        var repaired = 0;

        foreach (var type in types)
        {
            // A false result or a null output both mean nothing is written, so the stored JSON is
            // never replaced with null.
            if (!CustomFieldsJson.TryRepairLegacy(type.CustomFieldsJson, out var upgraded) || upgraded is null)
                continue;
            type.CustomFieldsJson = upgraded;
            repaired++;
        }

        // The database is written, and the count logged, only when at least one type changed.
        if (repaired > 0)
        {
            await db.SaveChangesAsync(ct);
            logger.LogInformation(
                "EntityDataUpgrader: repaired the custom-field shape of {Count} entity type(s)", repaired);
        }
    }

    private static async Task RemoveDuplicateEntityTypesAsync(ITenantDbContext db, ILogger logger, CancellationToken ct)
    {
        // Read without tracking, because the deletion below is a set-based statement that does not
        // go through the change tracker.
        var types = await db.EntityTypes.AsNoTracking().ToListAsync(ct);
        var idsToDelete = new List<Guid>();

        // Groups by the exact NameAr and NameEn pair using ordinary string equality, so names that
        // differ only in case are not duplicates.
        foreach (var group in types.GroupBy(t => (t.NameAr, t.NameEn)))
        {
            if (group.Count() < 2)
                continue;

            var empty = new List<EntityType>();
            var ownsData = new List<EntityType>();
            var populated = new HashSet<Guid>();

            foreach (var t in group)
            {
                // Two queries per member of each duplicate group; the loop only classifies and
                // deletes nothing yet.
                var hasInstances = await db.EntityInstances.AsNoTracking().AnyAsync(i => i.EntityTypeId == t.Id, ct);
                var hasScreens = await db.EntityScreens.AsNoTracking().AnyAsync(s => s.EntityTypeId == t.Id, ct);
                if (hasInstances || hasScreens)
                    populated.Add(t.Id);

                // Any of these makes the type part of a live entity world — never
                // mistake it for a stale seed artifact.
                if (hasInstances || hasScreens || t.BootstrapKey is not null)
                    ownsData.Add(t);
                else
                    empty.Add(t);
            }

            // When no member owns data, all but one are deleted, sorted active first, then oldest,
            // then by Id. For example, A (active, older), B (inactive) and C (active, newer) sort
            // as A, C, B, so A stays and C and B are deleted.
            if (ownsData.Count == 0)
            {
                // A pure seed duplicate: keep the most useful one.
                idsToDelete.AddRange(empty
                    .OrderByDescending(e => e.IsActive)
                    .ThenBy(e => e.CreatedAt)
                    .ThenBy(e => e.Id)
                    .Skip(1)
                    .Select(e => e.Id));
                continue;
            }

            // Empty unkeyed duplicates beside a type that owns data are removed;
            // an empty keyed type beside an unkeyed type holding the data is
            // only reported.
            idsToDelete.AddRange(empty.Select(e => e.Id));

            // Keyed types with no instances or screens are never deleted here; one warning is
            // logged per pairing with an unkeyed data holder, so two such keyed types beside one
            // holder give two warnings.
            foreach (var empty_t in ownsData.Where(k => k.BootstrapKey is not null && !populated.Contains(k.Id)))
            {
                var bearers = ownsData.Where(h => h.BootstrapKey is null && populated.Contains(h.Id)).ToList();
                foreach (var holder in bearers)
                {
                    logger.LogWarning(
                        "EntityDataUpgrader: tenant {TenantId} keeps the empty keyed entity type {KeyedTypeId} ({Key}) beside the unkeyed type {HolderTypeId} of the same name, which holds the data",
                        empty_t.TenantId, empty_t.Id, empty_t.BootstrapKey, holder.Id);
                }
            }
        }

        if (idsToDelete.Count == 0)
            return;

        // One delete statement for every collected Id; the logged count is the number of rows the
        // database reports as deleted.
        var removed = await db.EntityTypes.Where(t => idsToDelete.Contains(t.Id)).ExecuteDeleteAsync(ct);
        logger.LogInformation(
            "EntityDataUpgrader: removed {Count} empty duplicate entity type(s)", removed);
    }

    /// <summary>
    /// Resets every 'Occupied' instance that has no linked ticket which is
    /// still open (neither Closed nor Voided) back to its type's DefaultState.
    /// </summary>
    private static async Task ResetStuckOccupiedInstancesAsync(
        ITenantDbContext db, ILogger logger, CancellationToken ct)
    {
        var occupied = await db.EntityInstances.AsNoTracking()
            .Where(e => e.CurrentState == OccupiedState)
            .ToListAsync(ct);

        if (occupied.Count == 0)
            return;

        var occupiedIds = occupied.Select(e => e.Id).ToList();
        // An instance counts as live if any linked ticket has a State other than the exact strings
        // "Closed" and "Voided"; Distinct and the HashSet collapse instances with several open
        // tickets.
        var withLiveTicket = (await (from tel in db.TicketEntityLinks.AsNoTracking()
                                     join t in db.Tickets.AsNoTracking() on tel.TicketId equals t.Id
                                     where occupiedIds.Contains(tel.EntityId)
                                         && t.State != "Closed" && t.State != "Voided"
                                     select tel.EntityId)
            .Distinct()
            .ToListAsync(ct)).ToHashSet();

        var stuck = occupied.Where(e => !withLiveTicket.Contains(e.Id)).ToList();
        if (stuck.Count == 0)
            return;

        var stuckTypeIds = stuck.Select(e => e.EntityTypeId).Distinct().ToList();
        var defaultStates = await db.EntityTypes.AsNoTracking()
            .Where(t => stuckTypeIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.DefaultState, ct);

        var reset = 0;
        foreach (var grp in stuck.GroupBy(e => e.EntityTypeId))
        {
            // Instances whose type is missing, has a blank DefaultState, or defaults to Occupied
            // keep their state.
            if (!defaultStates.TryGetValue(grp.Key, out var defaultState)
                || string.IsNullOrWhiteSpace(defaultState)
                || defaultState == OccupiedState)
                continue;

            var ids = grp.Select(e => e.Id).ToList();
            // One bulk update per entity type; reset adds up the rows the database reports as
            // changed.
            reset += await db.EntityInstances
                .Where(e => ids.Contains(e.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(e => e.CurrentState, defaultState), ct);
        }

        if (reset > 0)
        {
            logger.LogInformation(
                "EntityDataUpgrader: reset {Count} stuck 'Occupied' entity instance(s) with no open ticket",
                reset);
        }
    }
}
