using System.Data;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Seeding;
using Alnerio.Application.Settings.WorkflowBundles;
using Alnerio.Domain.Common;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Alnerio.Application.Setup;

/// <summary>
/// Applies the setup wizard's vertical answer to a brand-new dataset — once, at provisioning or at
/// the first login. Shared by both triggers so they cannot drift apart.
///
/// It writes through exactly the same appliers and prerequisites the shop-type page itself uses —
/// <see cref="StarterConfiguration"/> and <see cref="WorkflowBundleApplier"/> — so a seeded tenant
/// and one set up later by hand end up indistinguishable. Nothing here runs at seed time: the seed
/// has to stay a neutral skeleton, because a tenant reset reruns it wholesale.
///
/// <para>The decision boundary is <see cref="StarterConfiguration.Inspect"/>: an untouched dataset
/// is configured, an administrator's edit is not, so a vertical's trees are never cleared to make
/// room.</para>
/// </summary>
public static class ShopTypeStarter
{
    /// <summary>
    /// The answer a development run assumes. A restaurant gets the serving modes in their usual
    /// order with eight tables; any other business type gets no serving modes.
    /// </summary>
    public static ShopTypeStart DevSampleStart(string businessType) =>
        businessType == "fnb"
            ? new ShopTypeStart("fnb", ServingModeKeys.InOrder, TableCount: 8, ActorUserId: null)
            : new ShopTypeStart(businessType, Array.Empty<string>(), TableCount: null, ActorUserId: null);

    /// <summary>
    /// Entry point for both setup triggers. Validation happens before any transaction opens, so a
    /// bad table count throws with nothing read or written; the outcome is "Kept", "Skipped",
    /// "Renamed" or "Applied".
    /// </summary>
    public static async Task<SetupOutcomeDto> StartAsync(
        ITenantDbContext db,
        Guid tenantId,
        ShopTypeStart start,
        WorkflowBundleApplier applier,
        CancellationToken ct = default)
    {
        // The chosen modes come back in their canonical order, so which mode lands at index 0, and
        // so becomes the default bundle, does not depend on the order of the answer.
        var modes = ServingModeKeys.Ordered(start.ServingModes);
        // Only a pharmacy, or a restaurant with at least one serving mode, changes anything; every
        // other business type falls through to "Kept".
        var configures = start.BusinessType == "pharmacy" ||
                         (start.BusinessType == "fnb" && modes.Count > 0);
        if (!configures)
            // A service shop, or a restaurant that answered nothing, dyes nothing: the dataset keeps
            // what the seed gave it — which is exactly what a person opens the page to choose.
            return new SetupOutcomeDto(
                "Kept", Array.Empty<string>(), await DefaultDepartmentIdAsync(db, tenantId, ct), null);

        // Dine-In hands out physical tables, so an unanswered count is not defaulted silently.
        if (start.BusinessType == "fnb" && modes.Contains("dine_in"))
        {
            // A missing count becomes -1 so it fails the range check the same way as 0 or 51; only
            // 1 through 50 passes.
            int count = start.TableCount ?? -1;
            if (count is < 1 or > 50)
                throw new DomainException("SETUP_TABLE_COUNT_INVALID", $"Dine-In needs from 1 to {50} tables.")
                { Details = new { max = 50 } };
        }

        // A transaction is opened only when the caller has none, and only the one opened here is
        // committed or disposed; a caller's transaction is left for the caller to finish.
        var tx = db.Database.CurrentTransaction is null
            ? await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct)
            : null;
        try
        {
            // The inspection reads inside the serializable transaction, so the untouched state it
            // sees cannot change before the removal below acts on it.
            var inspection = await StarterConfiguration.InspectAsync(db, tenantId, ct);

            // A Dine-In answer needs the seed's untouched state: a floor that already exists, or
            // table types that are switched off, mean the dataset was already worked on, so it is
            // skipped with the matching reason.
            if (inspection.Starter is not null &&
                modes.Contains("dine_in"))
            {
                // The floor check takes precedence: when both a floor exists and table types are
                // inactive, the skip reason is "existing_floor".
                if (await StarterConfiguration.FloorExistsAsync(db, tenantId, ct))
                    inspection = new StarterConfiguration.Inspection(null, "existing_floor");
                else if (await StarterConfiguration.TableTypeInactiveAsync(db, tenantId, ct))
                    inspection = new StarterConfiguration.Inspection(null, "table_type_inactive");
            }

            // Inspection and the destructive half of every apply sit inside the transaction:
            // 'nothing was changed' must hold after a failed step, and a reset must not land
            // between two of them.
            var starter = inspection.Starter;
            // Exactly one of the three branches assigns the outcome; a skipped dataset still
            // reports its current default department.
            SetupOutcomeDto outcome;
            if (starter is null)
                outcome = new SetupOutcomeDto(
                    "Skipped", Array.Empty<string>(),
                    await DefaultDepartmentIdAsync(db, tenantId, ct), inspection.SkipReason);

            // A pharmacy has nothing to install: the pharmacy dataset already is the pharmacy skeleton.
            // The wizard asks only to put its name on the start screen, so it renames and
            // installs no bundle.
            else if (start.BusinessType == "pharmacy")
                outcome = await RenameForPharmacyAsync(db, tenantId, starter, ct);

            else
                outcome = await ApplyServingModesAsync(db, tenantId, starter, modes, start, applier, ct);

            // An exception skips the commit, so disposing an uncommitted transaction in the
            // finally block rolls back every write made here.
            if (tx is not null)
                await tx.CommitAsync(ct);
            return outcome;
        }
        finally
        {
            if (tx is not null)
                await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// The setup answer for a pharmacy, done with the seed's own pieces: its ticket type and counter
    /// are renamed. Nothing is inserted and no bundle is installed — the seed already placed every part.
    /// </summary>
    static async Task<SetupOutcomeDto> RenameForPharmacyAsync(
        ITenantDbContext db, Guid tenantId, StarterConfiguration.Starter starter, CancellationToken ct)
    {
        // The Arabic and English names are written as one pair onto both rows.
        const string nameAr = "في الصيدلية";
        const string nameEn = "In the pharmacy";

        // SingleAsync throws if the inspected ticket type or department is gone, which aborts the
        // whole transaction rather than renaming only one of the two.
        var type = await db.TicketTypes.SingleAsync(t => t.TenantId == tenantId && t.Id == starter.TicketTypeId, ct);
        var department = await db.Departments.SingleAsync(d => d.TenantId == tenantId && d.Id == starter.DepartmentId, ct);
        // The ticket type and its counter are two rows on one screen, and the shop is unusable unless
        // both carry the name: saving them separately would let a failure commit one and not the other.
        type.Update(nameAr, nameEn, type.Color, type.Icon, type.ScheduledAtMode,
            type.RequiresCustomer, type.RequiresAddress, type.SortOrder, type.DefaultPrintTemplateId);
        // The department's customer flag is copied from the ticket type, so the two rows stay
        // consistent about requiring a customer.
        department.Update(nameAr, nameEn, department.Color, department.Icon,
            department.TicketTypeId, department.EntryMode, department.SortOrder,
            type.RequiresCustomer);
        // A single save writes both renamed rows together.
        await db.SaveChangesAsync(ct);

        return new SetupOutcomeDto("Renamed", Array.Empty<string>(), department.Id, null);
    }

    /// <summary>
    /// Removes the starter skeleton and then installs one bundle per mode, in the order given.
    /// </summary>
    static async Task<SetupOutcomeDto> ApplyServingModesAsync(
        ITenantDbContext db, Guid tenantId, StarterConfiguration.Starter starter,
        IReadOnlyList<string> modes, ShopTypeStart start,
        WorkflowBundleApplier applier, CancellationToken ct)
    {
        // Only the fingerprinted skeleton goes — one administrator deletion since the seed makes the
        // whole inspection a miss, and whatever they built stays untouched.
        await StarterConfiguration.RemoveAsync(db, tenantId, starter, ct);

        // Each answer installs its workflow bundle; the first one installed becomes the default.
        var applied = new List<string>();
        for (int i = 0; i < modes.Count; i++)
        {
            string key = modes[i];
            // Only the Dine-In bundle receives the table count; the other modes get 0. The count
            // was already validated as 1 to 50 in StartAsync.
            int tables = key == "dine_in" ? start.TableCount.GetValueOrDefault() : 0;
            await applier.ApplyAsync(db, tenantId, key,
                new WorkflowBundleApplyOptions(tables, i == 0, start.ActorUserId), ct);
            applied.Add(key);
        }

        return new SetupOutcomeDto(
            "Applied", applied,
            await DefaultDepartmentIdAsync(db, tenantId, ct), null);
    }

    /// <summary>
    /// Returns null when the tenant has no default department; if several are flagged, it returns
    /// whichever the database yields first.
    /// </summary>
    static async Task<Guid?> DefaultDepartmentIdAsync(ITenantDbContext db, Guid tenantId, CancellationToken ct) =>
        await db.Departments.AsNoTracking()
            .Where(d => d.TenantId == tenantId && d.IsDefault)
            .Select(d => (Guid?)d.Id)
            .FirstOrDefaultAsync(ct);
}
