/*
 * Builds one catalog workflow bundle into a tenant's database, reusing rows the tenant already
 * has. ResolveAsync sorts each row the bundle names into Exists (found by bootstrap key),
 * ReusesOwnerRow (found another way) or WillCreate, using read-only queries, and both the preview
 * and the apply start from that result. Before writing, the apply refuses when a row it builds on
 * is switched off or a status it names is hidden, and it makes sure print documents exist. It then
 * creates entity types, screen and tables, numerator, ticket type, department, status group and
 * rules in that order, saving between steps so later rows get earlier ids. ApplyAsync runs this in
 * a serializable transaction unless the caller already holds one, and clears the rule cache
 * afterwards.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Alnerio.Application.Automation.Actions;
using Alnerio.Application.Automation.Services;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities;
using Alnerio.Application.Printing.Documents;
using Alnerio.Application.Seeding;
using Alnerio.Application.Settings.Services;
using Alnerio.Domain.Automation.Aggregates;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Automation.Enums;
using Alnerio.Domain.Common;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Domain.Entities.Entities;
using Alnerio.Domain.POS.Enums;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Settings.Enums;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>
/// Creates the rows a workflow bundle names (see <see cref="WorkflowBundleCatalog"/>) and switches
/// the workflow on inside one transaction.
///
/// Everything the bundle needs must exist and be switched on before anything is written, so a
/// refused apply leaves nothing half-built.
///
/// <para>Workflows share rows, so applying a workflow whose rows already exist reuses those rows
/// instead of building a second copy beside them. <see cref="ResolveAsync"/> is where a row is
/// recognised, by its bootstrap key or as an owner row found another way, and every create after it
/// points at the row it recognised.</para>
/// </summary>
public sealed class WorkflowBundleApplier
{
    /// <summary>
    /// Tables per line of the floor layout AddTables builds; with 8 columns, the ninth table starts
    /// the second line.
    /// </summary>
    private const int TableColumns = 8;

    /// <summary>
    /// Optional; when null, the creation time handed to the status group store comes from the
    /// system clock.
    /// </summary>
    private readonly TimeProvider? clock;
    /// <summary>
    /// Optional; when set, the tenant's cached rules are invalidated after each successful apply,
    /// because an apply may add rules.
    /// </summary>
    private readonly IRuleCache? ruleCache;
    /// <summary>
    /// Optional; without it no exception is turned into a concurrency conflict, and every failure
    /// reaches the caller unchanged.
    /// </summary>
    private readonly IWorkflowBundleCollisionDetector? collisions;

    /// <summary>
    /// Each dependency may be left out; every use of one checks for null first.
    /// </summary>
    public WorkflowBundleApplier(
        TimeProvider? clock = null,
        IRuleCache? ruleCache = null,
        IWorkflowBundleCollisionDetector? collisions = null)
    {
        this.clock = clock;
        this.ruleCache = ruleCache;
        this.collisions = collisions;
    }

    /// <summary>
    /// The catalog entry for a key, or a not-found error when the catalog has no such workflow.
    /// </summary>
    public static WorkflowBundleDefinition Definition(string bundleKey) =>
        WorkflowBundleCatalog.Find(bundleKey)
        ?? throw new NotFoundException("WorkflowBundle", bundleKey);

    /// <summary>
    /// One preview per catalog bundle, in catalog order.
    /// </summary>
    public async Task<IReadOnlyList<WorkflowBundlePreview>> PreviewAllAsync(
        ITenantDbContext db, Guid tenantId, CancellationToken ct)
    {
        // Previews are built one after another because they share one context and each runs
        // several queries.
        var previews = new List<WorkflowBundlePreview>();
        foreach (var definition in WorkflowBundleCatalog.All)
            previews.Add(await PreviewAsync(db, tenantId, definition.Key, ct));

        return previews;
    }

    public async Task<WorkflowBundlePreview> PreviewAsync(
        ITenantDbContext db, Guid tenantId, string bundleKey, CancellationToken ct)
    {
        // An unknown key throws NotFoundException before any query runs.
        var definition = Definition(bundleKey);
        // ResolveAsync only reads, so a preview writes nothing and shows what an apply would do at
        // this moment.
        var r = await ResolveAsync(db, tenantId, definition, ct);

        // PreviewOutcome is copied rather than Outcome, so an existing row that is switched off
        // shows as ExistsInactive. That value is not WillCreate, so such a row still counts toward
        // Applied below. Example: an existing ticket type with a department still to create gives
        // Partial.
        var rows = r.InOrder()
            .Select(x => new WorkflowBundlePreviewRow(
                x.Kind, x.RowKey, x.NameAr, x.NameEn, x.PreviewOutcome, x.Id))
            .ToList();

        // Applied when nothing would be created. NotApplied only when both the ticket type
        // and the department would be new. Any other mix is Partial.
        var summary = rows.All(x => x.Outcome != WorkflowBundleRowOutcome.WillCreate)
            ? WorkflowBundleState.Applied
            : r.TicketType.Outcome == WorkflowBundleRowOutcome.WillCreate
              && r.Department.Outcome == WorkflowBundleRowOutcome.WillCreate
                ? WorkflowBundleState.NotApplied
                : WorkflowBundleState.Partial;

        return new WorkflowBundlePreview(
            definition.Key, definition.NameAr, definition.NameEn, summary, rows);
    }

    /// <summary>
    /// The bundle key and the table count are checked before any transaction is opened, so a bad
    /// request touches nothing.
    /// </summary>
    public async Task<WorkflowBundleResult> ApplyAsync(
        ITenantDbContext db,
        Guid tenantId,
        string bundleKey,
        WorkflowBundleApplyOptions options,
        CancellationToken ct)
    {
        var definition = Definition(bundleKey);

        // Zero is accepted and builds no tables; -1 or 51 is refused with the limit in Details.
        if (options.TableCount is < 0 or > 50)
            throw new DomainException(
                "WORKFLOW_BUNDLE_TABLE_COUNT_INVALID",
                "The number of tables must be between 0 and 50.")
            {
                Details = new { max = 50 },
            };

        // Joins the caller's transaction when there is one instead of opening its own.
        try
        {
            // Serializable isolation applies only when this method opens the transaction itself.
            // The database can then catch two applies that both read a row as missing and both try
            // to create it.
            if (db.Database.CurrentTransaction is null)
            {
                // await using disposes the transaction. When ApplyCoreAsync throws, CommitAsync is
                // never reached and the uncommitted work is rolled back on disposal.
                await using var tx = await db.Database.BeginTransactionAsync(
                    System.Data.IsolationLevel.Serializable, ct);

                var applied = await ApplyCoreAsync(db, tenantId, definition, options, ct);

                await tx.CommitAsync(ct);
                // The cache is cleared only after commit, so rules are not reloaded from work that
                // could still roll back.
                ruleCache?.Invalidate(tenantId);
                return applied;
            }

            // Inside the caller's transaction nothing is committed here; the caller commits or
            // rolls back. The cache is still invalidated at once.
            var nested = await ApplyCoreAsync(db, tenantId, definition, options, ct);
            ruleCache?.Invalidate(tenantId);
            return nested;
        }
        catch (Exception ex) when (collisions is not null && IsLostRace(ex, collisions))
        {
            // The original exception is replaced. The code and message are the same as the stamp
            // conflict in StampTableKeyAsync, so a caller sees both cases alike.
            throw new ConflictException(
                "CONCURRENCY_CONFLICT",
                "The same workflow was being added from another screen at the same time; refresh and try again.");
        }
    }

    // Claims an unkeyed table type for the shared table key. The predicate only matches a row of
    // this tenant that still has no key, so a row keyed by someone else in the meantime updates
    // nothing and the apply is refused as a conflict.
    private static async Task StampTableKeyAsync(
        ITenantDbContext db, Guid tenantId, Guid typeId, string bundleKey,
        Guid? actorUserId, CancellationToken ct)
    {
        // This is the same key that ResolveAsync and ApplyCoreAsync check to recognise the table
        // type.
        const string key = "wf:shared:entity:table";

        // ExecuteUpdateAsync runs straight against the database, outside the change tracker, and
        // returns how many rows it changed.
        var stamped = await db.EntityTypes
            .Where(e => e.Id == typeId && e.TenantId == tenantId && e.BootstrapKey == null)
            .ExecuteUpdateAsync(u => u.SetProperty(e => e.BootstrapKey, key), ct);

        // Zero means the row was keyed or removed after ResolveAsync read it. The audit row added
        // after this check is only staged; the next SaveChanges in ApplyCoreAsync writes it.
        if (stamped != 1)
            throw new ConflictException(
                "CONCURRENCY_CONFLICT",
                "The same workflow was being added from another screen at the same time; refresh and try again.");

        // The claim is recorded in the audit log.
        db.AuditLog.Add(TableEntityTypeKeyUpgrader.StampRow(tenantId, typeId, bundleKey, actorUserId));
    }

    // A lost race is what the detector recognises, or a duplicate status code.
    private static bool IsLostRace(Exception ex, IWorkflowBundleCollisionDetector detector)
    {
        // The detector decides first.
        if (detector.IsLostRace(ex))
            return true;

        // A DomainException coded STATUS_CODE_DUPLICATE also counts as a lost race. Any other
        // domain error passes through unchanged.
        return ex is DomainException domain && domain.Code == "STATUS_CODE_DUPLICATE";
    }

    private async Task<WorkflowBundleResult> ApplyCoreAsync(
        ITenantDbContext db,
        Guid tenantId,
        WorkflowBundleDefinition definition,
        WorkflowBundleApplyOptions options,
        CancellationToken ct)
    {
        // Resolved again inside the transaction instead of reusing an earlier preview, so every
        // decision rests on what the database holds now.
        var r = await ResolveAsync(db, tenantId, definition, ct);

        // Before the first write, and covering the shared rows this workflow would reuse too.
        EnsureNeededRowsActive(definition, r, options);

        // A hidden status that a rule of this bundle names would leave that rule pointing at
        // nothing.
        await EnsureNeededStatesActiveAsync(db, definition, r, ct);

        // A rule that prints needs its document to exist before it is saved.
        await EnsurePrintDocumentsAsync(db, tenantId, definition, r, ct);

        // Only rows inserted by this apply go here. Reused and existing rows are reported from the
        // resolution at the end.
        var created = new List<WorkflowBundleResultRow>();

        // Dependency order, so the first failure still leaves nothing dangling.
        var entityTypeIds = new Dictionary<string, Guid>(StringComparer.Ordinal);
        // Every bundle entity type gets an id in entityTypeIds, whether created or resolved, so
        // the lookups by key for the screen and the ticket type's required types find one.
        foreach (var row in definition.EntityTypes)
        {
            // ResolveAsync fills an entry for every key in definition.EntityTypes, so this indexer
            // cannot miss.
            var resolvedEntityType = r.EntityTypes[row.BootstrapKey];

            if (resolvedEntityType.Outcome == WorkflowBundleRowOutcome.WillCreate)
            {
                // The new type's Id is read before any save, for entityTypeIds and the result row,
                // so it has to be set when Create builds the object.
                var entityType = EntityType.Create(tenantId, row.NameAr, row.NameEn, row.DefaultState, row.BootstrapKey);
                entityType.StatesJson = row.StatesJson;
                db.EntityTypes.Add(entityType);
                entityTypeIds[row.BootstrapKey] = entityType.Id;
                created.Add(Row(WorkflowBundleRowKind.EntityType, row.BootstrapKey, entityType.Id, row.NameAr, row.NameEn));
            }
            else
            {
                // Id is non-null for Exists and ReusesOwnerRow entries; only WillCreate builds a
                // Resolved with a null id.
                entityTypeIds[row.BootstrapKey] = resolvedEntityType.Id!.Value;

                // A table type found without the shared key gets the key now.
                if (row.BootstrapKey == "wf:shared:entity:table" && resolvedEntityType.Outcome == WorkflowBundleRowOutcome.ReusesOwnerRow)
                    await StampTableKeyAsync(db, tenantId, resolvedEntityType.Id!.Value, definition.Key, options.ActorUserId, ct);
            }
        }

        // A screen is only built when none with the bundle's name exists; a reused screen is left
        // as it is.
        var screenRow = definition.Screen;
        // r.Screen is null when the bundle has no screen, and the null-conditional then makes the
        // test false.
        if (screenRow is not null && r.Screen?.Outcome == WorkflowBundleRowOutcome.WillCreate)
        {
            // The screen's entity type key has to be one of the bundle's entity types, otherwise
            // this indexer throws.
            var screenTypeId = entityTypeIds[screenRow.EntityTypeKey];
            var english = await ShopLanguage.IsEnglishAsync(db, tenantId, ct);
            // English when the shop serves English and a spelling exists.
            var name = english && screenRow.NameEn is not null ? screenRow.NameEn : screenRow.Name;
            var screen = EntityScreen.Create(
                name, screenTypeId, "Grid",
                800, 600,
                screenRow.SortOrder, iconName: screenRow.IconName);
            // Create takes no tenant, so the tenant is set afterwards.
            screen.TenantId = tenantId;
            db.EntityScreens.Add(screen);

            // The result row keeps the catalog's Name and English spelling, not the name picked
            // for the shop's language.
            created.Add(Row(WorkflowBundleRowKind.EntityScreen, ScreenRowKey(screenRow), screen.Id, screenRow.Name, screenRow.NameEn ?? screenRow.Name));

            // Tables are added only together with a newly built screen. Over a reused screen no
            // tables are added, whatever TableCount is.
            if (definition.CreatesTables && options.TableCount > 0)
            {
                // A table type created above is still unsaved at this point. InitialStateAsync
                // then finds no stored row and uses the catalog's default state.
                var initialState = await InitialStateAsync(db, definition, screenRow.EntityTypeKey, screenTypeId, ct);

                // Numbered past whatever tables already stand in the shop.
                var first = await NextTableNumberAsync(db, tenantId, screenTypeId, ct);
                // Example: existing tables numbered up to 7 with TableCount 10 give first 8 and
                // last 17.
                var last = first + options.TableCount - 1;
                AddTables(db, tenantId, screen.Id, screenTypeId, initialState, first, options.TableCount, english);

                // One result row stands for all the tables. Its key is the screen key plus
                // ":tables", it carries the screen's id, and the number range appears in both
                // names.
                created.Add(Row(WorkflowBundleRowKind.Tables, ScreenRowKey(screenRow) + ":tables", screen.Id, $"طاولة {first}–{last}", $"Tables {first}–{last}"));
            }
        }

        // A numerator that already exists is reused by this workflow's ticket type.
        var numeratorId = r.Numerator?.Id;

        var numeratorRow = definition.Numerator;
        // A reused numerator leaves numeratorId at its stored id. A bundle with no numerator
        // leaves it null, and the new ticket type then gets none.
        if (numeratorRow is not null && r.Numerator?.Outcome == WorkflowBundleRowOutcome.WillCreate)
        {
            var numerator = TicketNumerator.Create(
                tenantId, numeratorRow.Name, numeratorRow.Prefix, numeratorRow.PadWidth, numeratorRow.ResetPolicy,
                systemKey: numeratorRow.SystemKey);
            db.TicketNumerators.Add(numerator);
            numeratorId = numerator.Id;
            created.Add(Row(WorkflowBundleRowKind.Numerator, numeratorRow.SystemKey, numerator.Id, numeratorRow.Name, numeratorRow.Name));
        }

        // Writes the entity types, screen, tables, numerator and any staged audit row before the
        // ticket type checks query them. It is skipped when nothing was staged.
        await SaveIfChangedAsync(db, ct);

        var typeRow = definition.TicketType;
        Guid ticketTypeId;
        if (r.TicketType.Outcome == WorkflowBundleRowOutcome.WillCreate)
        {
            // ResolveAsync reuses an active type that holds the bundle's code. A clash found here
            // is therefore an inactive type with that code, or one added after resolving.
            if (await db.TicketTypes.AsNoTracking()
                    .AnyAsync(t => t.TenantId == tenantId && t.Code == typeRow.Code, ct))
                throw new DomainException(
                    "TICKET_TYPE_CODE_TAKEN", "A ticket type with code '" + typeRow.Code + "' already exists.")
                {
                    Details = new { code = typeRow.Code },
                };

            // Fails before the first table is added, so nothing is left half-applied — a
            // ticket type pointing at a hidden screen would take orders it can't show.
            var required = typeRow.RequiredEntityTypeKeys.Select(k => entityTypeIds[k]).ToList();
            await TicketTypeRequiredEntityTypeValidation.EnsureValidAsync(db, tenantId, required, ct);

            // The new type sorts one past the tenant's highest. With no ticket types the max is
            // null and -1 is used, so the first type gets 0.
            var sortOrder = await db.TicketTypes.AsNoTracking()
                .Where(t => t.TenantId == tenantId)
                .MaxAsync(t => (int?)t.SortOrder, ct) ?? -1;

            var type = TicketType.Create(
                tenantId, typeRow.Code, typeRow.NameAr, typeRow.NameEn, typeRow.Color, typeRow.Icon,
                typeRow.ScheduledAtMode, typeRow.RequiresCustomer, typeRow.RequiresAddress,
                sortOrder + 1,
                ticketNumeratorId: numeratorId, bootstrapKey: typeRow.BootstrapKey);
            type.SetRequiredEntityTypes(required);

            db.TicketTypes.Add(type);

            // Saved alone so the rows below get the ticket type's id.
            await db.SaveChangesAsync(ct);
            // The id is read after the save; the department and status group below refer to it.
            ticketTypeId = type.Id;
            created.Add(Row(WorkflowBundleRowKind.TicketType, typeRow.BootstrapKey, type.Id, typeRow.NameAr, typeRow.NameEn));
        }
        else
        {
            // A reused or keyed type keeps its own settings; the bundle's required entity types
            // and numerator are not applied to it.
            ticketTypeId = r.TicketType.Id!.Value;
        }

        var deptRow = definition.Department;
        Guid departmentId;
        if (r.Department.Outcome == WorkflowBundleRowOutcome.WillCreate)
        {
            // Checks the entry mode against the ticket type and returns that type. Its
            // RequiresCustomer and numerator are used below.
            var ticketType = await DepartmentConfigurationService.ValidateForWriteAsync(
                db, tenantId, ticketTypeId, deptRow.EntryMode, null, ct);

            // The trimmed names are the ones checked for clashes and stored.
            var nameAr = deptRow.NameAr.Trim();
            var nameEn = deptRow.NameEn.Trim();

            // Names are compared case-insensitively in either language, against active and
            // inactive departments alike. A clash throws after the ticket type may already be
            // saved, and the surrounding transaction is what undoes that.
            var duplicateName = await db.Departments.AsNoTracking()
                .AnyAsync(d => d.TenantId == tenantId
                    && (d.NameAr.ToLower() == nameAr.ToLower() || d.NameEn.ToLower() == nameEn.ToLower()), ct);
            if (duplicateName)
                throw new DomainException(
                    "DEPARTMENT_NAME_TAKEN", "Another department already uses this name.")
                {
                    Details = new { nameAr, nameEn },
                };

            // A reused ticket type that counts on a different numerator than this bundle's gets the
            // bundle's numerator on the department.
            var departmentNumeratorId = r.TicketType.Outcome == WorkflowBundleRowOutcome.ReusesOwnerRow
                && numeratorId is { } bundleNumeratorId
                && ticketType.TicketNumeratorId != bundleNumeratorId
                ? numeratorId
                : null;

            // Same rule as for ticket types: one past the tenant's highest sort order, or 0 when
            // there are no departments.
            var sortOrder = await db.Departments.AsNoTracking()
                .Where(d => d.TenantId == tenantId)
                .MaxAsync(d => (int?)d.SortOrder, ct) ?? -1;

            // The department copies RequiresCustomer from its ticket type, not from the catalog.
            var department = Department.Create(
                tenantId, nameAr, nameEn, deptRow.Color, deptRow.Icon, ticketTypeId,
                deptRow.EntryMode, sortOrder + 1, ticketType.RequiresCustomer,
                departmentNumeratorId, deptRow.BootstrapKey);
            db.Departments.Add(department);

            // Saved alone so the rules below get the department's id.
            await db.SaveChangesAsync(ct);
            departmentId = department.Id;
            created.Add(Row(WorkflowBundleRowKind.Department, deptRow.BootstrapKey, department.Id, nameAr, nameEn));
        }
        else
        {
            departmentId = r.Department.Id!.Value;
        }

        var groupRow = definition.StatusGroup;
        if (groupRow is not null && r.StatusGroup?.Outcome == WorkflowBundleRowOutcome.WillCreate)
        {
            // GroupInput lists the ticket type, so a new group is linked to it from the start.
            var input = GroupInput(groupRow, ticketTypeId);
            var validation = new TicketStatusGroupInputValidator().Validate(input);
            if (!validation.IsValid) // the same refusal the editor gives
                throw new InvalidOperationException(
                    $"Workflow bundle '{definition.Key}' has an invalid status group: {validation}");

            // Read once and handed to the store as the time of this staging.
            var now = (clock ?? TimeProvider.System).GetUtcNow().UtcDateTime;

            // Staged under the bundle's bootstrap key and written by the SaveChanges right after.
            var group = await TicketStatusGroupStore.StageCreateAsync(
                db, tenantId, options.ActorUserId, now, input, groupRow.BootstrapKey, ct);

            await db.SaveChangesAsync(ct);
            created.Add(Row(WorkflowBundleRowKind.StatusGroup, groupRow.BootstrapKey, group.Id, groupRow.NameAr, groupRow.NameEn));
        }
        else if (r.TicketType.Outcome == WorkflowBundleRowOutcome.WillCreate
                 && r.StatusGroup?.Id is { } groupId)
        {
            // A fresh ticket type joins the status group that already exists.
            db.TicketStateGroupTicketTypes.Add(
                TicketStateGroupTicketType.Create(tenantId, groupId, ticketTypeId, false));
            // Only a fresh ticket type is linked to an existing group; a reused or keyed type
            // keeps whatever group links it already has.
            await db.SaveChangesAsync(ct);
        }

        // The rider type's Arabic name as it stands in the shop, for the rules that name it.
        var riderTypeNameAr = r.EntityTypes.TryGetValue("wf:shared:entity:rider", out var rider) && rider.Exists
            ? rider.NameAr
            : null;

        // Rules that already exist, and rules that ResolveAsync left out as not fitting, are not
        // in RulesToCreate.
        foreach (var ruleRow in RulesToCreate(definition, r))
        {
            // When the rider type already exists, each rule row goes through WithRiderTypeName
            // with the stored Arabic name in place of the catalog's.
            var row = riderTypeNameAr is null ? ruleRow : WorkflowBundleCatalog.WithRiderTypeName(ruleRow, riderTypeNameAr);

            // A null result means a print document the rule needs is missing. That rule is skipped
            // without a result row, and the apply carries on with the next.
            var saved = await EnsureBundleRuleAsync(db, tenantId, row, departmentId, ct);
            if (saved is { } pair)
                created.Add(Row(WorkflowBundleRowKind.Rule, ruleRow.BootstrapKey, pair.Id, pair.Name, ruleRow.NameEn));
        }

        // Runs last, after the ticket type and department both exist. EnsureNeededRowsActive has
        // already required both to be active when they exist.
        if (options.MakeDefault)
            await MakeDefaultAsync(db, tenantId, ticketTypeId, departmentId, ct);

        // Every row that was not created, split into reused owner rows and rows that already existed.
        var pinned = r.InOrder().Where(x => x.Outcome != WorkflowBundleRowOutcome.WillCreate).ToList();
        // ToResult gives reused and existing rows their resolved ids; rows still marked WillCreate
        // are filtered out above.
        return new WorkflowBundleResult(
            definition.Key,
            created,
            pinned.Where(x => x.Outcome == WorkflowBundleRowOutcome.ReusesOwnerRow).Select(x => x.ToResult()).ToList(),
            pinned.Where(x => x.Outcome == WorkflowBundleRowOutcome.Exists).Select(x => x.ToResult()).ToList());
    }

    // Each row is found by its bootstrap key first; failing that, by an owner row that plays the
    // same part; failing that, it will be created.
    private static async Task<Resolution> ResolveAsync(
        ITenantDbContext db, Guid tenantId, WorkflowBundleDefinition definition, CancellationToken ct)
    {
        // Filled section by section; the department lookup reads the ticket type's resolution, so
        // the ticket type has to be resolved first.
        var resolution = new Resolution();

        foreach (var row in definition.EntityTypes)
        {
            // First pass: a row of this tenant that carries the bundle's bootstrap key counts as
            // Exists, whether active or not.
            var keyed = await db.EntityTypes.AsNoTracking()
                .Where(e => e.TenantId == tenantId && e.BootstrapKey == row.BootstrapKey)
                .Select(e => new { e.Id, e.NameAr, e.NameEn, e.IsActive })
                .FirstOrDefaultAsync(ct);

            // Only the rider row has an extra Arabic name by which an owner row can also be
            // matched.
            var formerNameAr = row.BootstrapKey == "wf:shared:entity:rider" ? "طيار" : null;
            var tableRow = row.BootstrapKey == "wf:shared:entity:table";
            // For the table row with no keyed match, TableEntityTypeKeyUpgrader picks a candidate
            // type. If it picks none, no owner search runs and the table type will be created.
            Guid? pickedTableType = keyed is null && tableRow
                ? (await TableEntityTypeKeyUpgrader.PickAsync(db, tenantId, ct)).TypeId
                : null;

            // The table owner must be the picked type and active. Any other type matches on either
            // name, active or not, ordered active first, then oldest, then lowest id, so the same
            // data gives the same choice.
            var owner = keyed is not null || (tableRow && !pickedTableType.HasValue)
                ? null
                : await db.EntityTypes.AsNoTracking()
                    .Where(e => e.TenantId == tenantId
                        && (tableRow
                            ? e.Id == pickedTableType && e.IsActive
                            : e.NameEn == row.NameEn || e.NameAr == row.NameAr || e.NameAr == formerNameAr))
                    .OrderByDescending(e => e.IsActive)
                    .ThenBy(e => e.CreatedAt)
                    .ThenBy(e => e.Id)
                    .Select(e => new { e.Id, e.NameAr, e.NameEn, e.IsActive })
                    .FirstOrDefaultAsync(ct);

            // Missing English names become empty strings, so the Resolved names are never null.
            resolution.EntityTypes[row.BootstrapKey] = keyed is not null
                ? new Resolved(WorkflowBundleRowKind.EntityType, row.BootstrapKey, WorkflowBundleRowOutcome.Exists,
                    keyed.Id, keyed.NameAr, keyed.NameEn ?? string.Empty, keyed.IsActive)
                : owner is not null
                    ? new Resolved(WorkflowBundleRowKind.EntityType, row.BootstrapKey, WorkflowBundleRowOutcome.ReusesOwnerRow,
                        owner.Id, owner.NameAr, owner.NameEn ?? string.Empty, owner.IsActive)
                    : WillCreate(WorkflowBundleRowKind.EntityType, row.BootstrapKey, row.NameAr, row.NameEn);
        }

        var screenRow = definition.Screen;
        if (screenRow is not null)
        {
            // Screens are found by name only, in either spelling. A match is reported as
            // ReusesOwnerRow and keeps the default IsActive of true.
            var screen = await db.EntityScreens.AsNoTracking()
                .Where(s => s.TenantId == tenantId
                    && (s.Name == screenRow.Name || (screenRow.NameEn != null && s.Name == screenRow.NameEn)))
                .Select(s => new { s.Id, s.Name })
                .FirstOrDefaultAsync(ct);

            resolution.Screen = screen is not null
                ? new Resolved(WorkflowBundleRowKind.EntityScreen, ScreenRowKey(screenRow), WorkflowBundleRowOutcome.ReusesOwnerRow,
                    screen.Id, screen.Name, screen.Name)
                : WillCreate(WorkflowBundleRowKind.EntityScreen, ScreenRowKey(screenRow), screenRow.Name, screenRow.NameEn ?? screenRow.Name);
        }

        var numeratorRow = definition.Numerator;
        if (numeratorRow is not null)
        {
            // Numerators are found only by SystemKey and reported as Exists; there is no owner
            // fallback.
            var numerator = await db.TicketNumerators.AsNoTracking()
                .Where(n => n.TenantId == tenantId && n.SystemKey == numeratorRow.SystemKey)
                .Select(n => new { n.Id, n.Name })
                .FirstOrDefaultAsync(ct);

            resolution.Numerator = numerator is not null
                ? new Resolved(WorkflowBundleRowKind.Numerator, numeratorRow.SystemKey, WorkflowBundleRowOutcome.Exists,
                    numerator.Id, numerator.Name, numerator.Name)
                : WillCreate(WorkflowBundleRowKind.Numerator, numeratorRow.SystemKey, numeratorRow.Name, numeratorRow.Name);
        }

        var typeRow = definition.TicketType;
        var keyedType = await db.TicketTypes.AsNoTracking()
            .Where(t => t.TenantId == tenantId && t.BootstrapKey == typeRow.BootstrapKey)
            .Select(t => new { t.Id, t.NameAr, t.NameEn, t.IsActive })
            .FirstOrDefaultAsync(ct);

        // Owner fallback is an active type with the bundle's code, lowest sort order first. An
        // inactive type with that code is not reused, and the apply later refuses with
        // TICKET_TYPE_CODE_TAKEN.
        var ownerType = keyedType is not null
            ? null
            : await db.TicketTypes.AsNoTracking()
                .Where(t => t.TenantId == tenantId && t.Code == typeRow.Code && t.IsActive)
                .OrderBy(t => t.SortOrder)
                .ThenBy(t => t.Id)
                .Select(t => new { t.Id, t.NameAr, t.NameEn })
                .FirstOrDefaultAsync(ct);

        // The owner query requires an active type, so its Resolved relies on the default IsActive
        // of true.
        resolution.TicketType = keyedType is not null
            ? new Resolved(WorkflowBundleRowKind.TicketType, typeRow.BootstrapKey, WorkflowBundleRowOutcome.Exists,
                keyedType.Id, keyedType.NameAr, keyedType.NameEn, keyedType.IsActive)
            : ownerType is not null
                ? new Resolved(WorkflowBundleRowKind.TicketType, typeRow.BootstrapKey, WorkflowBundleRowOutcome.ReusesOwnerRow,
                    ownerType.Id, ownerType.NameAr, ownerType.NameEn)
                : WillCreate(WorkflowBundleRowKind.TicketType, typeRow.BootstrapKey, typeRow.NameAr, typeRow.NameEn);

        var deptRow = definition.Department;
        var keyedDepartment = await db.Departments.AsNoTracking()
            .Where(d => d.TenantId == tenantId && d.BootstrapKey == deptRow.BootstrapKey)
            .Select(d => new { d.Id, d.NameAr, d.NameEn, d.IsActive })
            .FirstOrDefaultAsync(ct);

        // A department already serving the resolved ticket type is that type's owner department.
        var resolvedTypeId = resolution.TicketType.Id;
        // There is no owner search when the ticket type will be created: the id is null, and a
        // type not yet built has no department.
        var ownerDepartment = keyedDepartment is not null || !resolvedTypeId.HasValue
            ? null
            : await db.Departments.AsNoTracking()
                .Where(d => d.TenantId == tenantId && d.TicketTypeId == resolvedTypeId.Value)
                .OrderByDescending(d => d.IsActive)
                .ThenBy(d => d.SortOrder)
                .ThenBy(d => d.Id)
                .Select(d => new { d.Id, d.NameAr, d.NameEn, d.IsActive })
                .FirstOrDefaultAsync(ct);

        resolution.Department = keyedDepartment is not null
            ? new Resolved(WorkflowBundleRowKind.Department, deptRow.BootstrapKey, WorkflowBundleRowOutcome.Exists,
                keyedDepartment.Id, keyedDepartment.NameAr, keyedDepartment.NameEn, keyedDepartment.IsActive)
            : ownerDepartment is not null
                ? new Resolved(WorkflowBundleRowKind.Department, deptRow.BootstrapKey, WorkflowBundleRowOutcome.ReusesOwnerRow,
                    ownerDepartment.Id, ownerDepartment.NameAr, ownerDepartment.NameEn, ownerDepartment.IsActive)
                : WillCreate(WorkflowBundleRowKind.Department, deptRow.BootstrapKey, deptRow.NameAr, deptRow.NameEn);

        // A bundle without a status group leaves resolution.StatusGroup null; later checks test
        // for that.
        var groupRow = definition.StatusGroup;
        if (groupRow is not null)
        {
            var keyedGroup = await db.TicketStateGroups.AsNoTracking()
                .Where(g => g.TenantId == tenantId && g.BootstrapKey == groupRow.BootstrapKey)
                .Select(g => new { g.Id, g.NameAr, g.NameEn, g.IsActive })
                .FirstOrDefaultAsync(ct);

            // An owner group matches by code alone, whether active or not. EnsureNeededRowsActive
            // later refuses an inactive one wherever it is needed.
            var ownerGroup = keyedGroup is not null
                ? null
                : await db.TicketStateGroups.AsNoTracking()
                    .Where(g => g.TenantId == tenantId && g.Code == groupRow.Code)
                    .Select(g => new { g.Id, g.NameAr, g.NameEn, g.IsActive })
                    .FirstOrDefaultAsync(ct);

            resolution.StatusGroup = keyedGroup is not null
                ? new Resolved(WorkflowBundleRowKind.StatusGroup, groupRow.BootstrapKey, WorkflowBundleRowOutcome.Exists,
                    keyedGroup.Id, keyedGroup.NameAr, keyedGroup.NameEn, keyedGroup.IsActive)
                : ownerGroup is not null
                    ? new Resolved(WorkflowBundleRowKind.StatusGroup, groupRow.BootstrapKey, WorkflowBundleRowOutcome.ReusesOwnerRow,
                        ownerGroup.Id, ownerGroup.NameAr, ownerGroup.NameEn, ownerGroup.IsActive)
                    : WillCreate(WorkflowBundleRowKind.StatusGroup, groupRow.BootstrapKey, groupRow.NameAr, groupRow.NameEn);
        }

        foreach (var ruleRow in definition.Rules)
        {
            // Rules are found by key only. IsEnabled fills IsActive, so a disabled rule previews
            // as ExistsInactive.
            var existing = await db.RuleDefinitions.AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.BootstrapKey == ruleRow.BootstrapKey)
                .Select(x => new { x.Id, x.Name, x.IsEnabled })
                .FirstOrDefaultAsync(ct);

            // A rule that does not fit the shop's status group is left out of the bundle.
            if (existing is null && !await RuleFitsAsync(db, ruleRow, resolution.StatusGroup, ct))
                continue;

            // A rule skipped above has no entry at all, so it appears neither in the preview nor
            // in RulesToCreate.
            resolution.Rules[ruleRow.BootstrapKey] = existing is not null
                ? new Resolved(WorkflowBundleRowKind.Rule, ruleRow.BootstrapKey, WorkflowBundleRowOutcome.Exists,
                    existing.Id, existing.Name, existing.Name, existing.IsEnabled)
                : WillCreate(WorkflowBundleRowKind.Rule, ruleRow.BootstrapKey, ruleRow.NameAr, ruleRow.NameEn);
        }

        return resolution;
    }

    /// <summary>
    /// The null id marks a row not yet built; such a row is never counted as Exists.
    /// </summary>
    private static Resolved WillCreate(WorkflowBundleRowKind kind, string rowKey, string nameAr, string nameEn) =>
        new(kind, rowKey, WorkflowBundleRowOutcome.WillCreate, null, nameAr, nameEn);

    private static WorkflowBundleResultRow Row(WorkflowBundleRowKind kind, string rowKey, Guid id, string nameAr, string nameEn) =>
        new(kind, rowKey, id, nameAr, nameEn);

    /// <summary>
    /// Screens carry no bootstrap key here, so their row key comes from the catalog name. The
    /// preview, the created screen row and the ":tables" row all use this key.
    /// </summary>
    private static string ScreenRowKey(WorkflowBundleScreenRow row) => "wf:screen:" + row.Name;

    /// <summary>
    /// Avoids an empty round trip when nothing has been staged since the last save.
    /// </summary>
    private static async Task SaveIfChangedAsync(ITenantDbContext db, CancellationToken ct)
    {
        if (db.ChangeTracker.HasChanges())
            await db.SaveChangesAsync(ct);
    }

    // The stored type's default state, or the catalog's for a type not saved yet.
    private static async Task<string> InitialStateAsync(
        ITenantDbContext db, WorkflowBundleDefinition definition, string entityTypeKey, Guid entityTypeId, CancellationToken ct)
    {
        // The id alone picks the stored type. For a type that is only staged the query returns
        // null, and First then takes the catalog default; First throws if the key is not among the
        // bundle's types.
        return await db.EntityTypes.AsNoTracking()
                   .Where(e => e.Id == entityTypeId)
                   .Select(e => e.DefaultState)
                   .FirstOrDefaultAsync(ct)
               ?? definition.EntityTypes.First(e => e.BootstrapKey == entityTypeKey).DefaultState;
    }

    // Lays the tables out in rows of TableColumns.
    private static void AddTables(
        ITenantDbContext db, Guid tenantId, Guid screenId, Guid tableTypeId, string initialState,
        int firstNumber, int count, bool english)
    {
        // Each table is staged together with its screen item; neither is saved here.
        for (var i = 0; i < count; i++)
        {
            // Names come from ShopLanguage in the shop's language, numbered upward from
            // firstNumber.
            var table = EntityInstance.Create(
                tenantId, tableTypeId, ShopLanguage.TableName(english, firstNumber + i), initialState);
            db.EntityInstances.Add(table);

            var column = i % TableColumns;
            var line = i / TableColumns;
            var item = EntityScreenItem.Create(
                screenId, table.Id, column * 12.5 + 0.75, line * 13.5 + 1d, 11d, 11d, 8, null, i + 1, null);
            item.TenantId = tenantId;
            db.EntityScreenItems.Add(item);
        }
    }

    // One past the highest number among the tables of this type named "Table n".
    private static async Task<int> NextTableNumberAsync(
        ITenantDbContext db, Guid tenantId, Guid tableTypeId, CancellationToken ct)
    {
        // Every table name of this type is loaded, because the number can only be taken from the
        // name text.
        var names = await db.EntityInstances.AsNoTracking()
            .Where(e => e.TenantId == tenantId && e.EntityTypeId == tableTypeId)
            .Select(e => e.Name)
            .ToListAsync(ct);

        var highest = 0;
        foreach (var name in names)
        {
            // Names are trimmed before matching. A name with other text, or with more than six
            // digits, is ignored.
            var match = TableName.Match(name.Trim());
            if (match.Success
                && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                highest = Math.Max(highest, number);
        }

        // Example: "Table 3", "table 12" and "Bar 40" give a highest of 12, so the next number is
        // 13. With no matching names the next number is 1.
        return highest + 1;
    }

    private static void EnsureNeededRowsActive(
        WorkflowBundleDefinition definition, Resolution r, WorkflowBundleApplyOptions options)
    {
        // Collects every row the writes below build on. Rows still to be created count as not
        // Exists and are skipped in the final check.
        var needed = new List<Resolved>();

        // A new ticket type is bound to its required entity types.
        if (r.TicketType.Outcome == WorkflowBundleRowOutcome.WillCreate)
            needed.AddRange(definition.TicketType.RequiredEntityTypeKeys.Select(k => r.EntityTypes[k]));

        // A new screen is built on its entity type.
        if (definition.Screen is { } screen && r.Screen is { Outcome: WorkflowBundleRowOutcome.WillCreate })
            needed.Add(r.EntityTypes[screen.EntityTypeKey]);

        // A new department or a new status group attaches to the ticket type.
        if (r.Department.Outcome == WorkflowBundleRowOutcome.WillCreate
            || r.StatusGroup is { Outcome: WorkflowBundleRowOutcome.WillCreate })
            needed.Add(r.TicketType);

        // A new ticket type joins the status group.
        if (r.TicketType.Outcome == WorkflowBundleRowOutcome.WillCreate && r.StatusGroup is not null)
            needed.Add(r.StatusGroup);

        // Each new rule needs the status group, and its department as well when it is scoped to
        // one.
        foreach (var rule in RulesToCreate(definition, r))
        {
            if (rule.ScopedToDepartment)
                needed.Add(r.Department);
            if (r.StatusGroup is not null)
                needed.Add(r.StatusGroup);
        }

        if (options.MakeDefault)
        {
            needed.Add(r.TicketType);
            needed.Add(r.Department);
        }

        // Only the first inactive row, in the order collected, is reported. A row listed twice
        // does no harm.
        var inactive = needed.FirstOrDefault(x => x.Exists && !x.IsActive);
        if (inactive is not null)
            throw new DomainException(
                "WORKFLOW_BUNDLE_ROW_INACTIVE",
                "This workflow needs '" + inactive.NameEn + "', which is switched off. Switch it back on first.")
            {
                Details = new { kind = inactive.Kind.ToString(), nameAr = inactive.NameAr, nameEn = inactive.NameEn },
            };
    }

    // Refuses when a status of an existing group that a rule of this bundle names is hidden.
    private static async Task EnsureNeededStatesActiveAsync(
        ITenantDbContext db, WorkflowBundleDefinition definition, Resolution r, CancellationToken ct)
    {
        var groupRow = definition.StatusGroup;
        // Only an existing group has stored states that could be hidden; a group about to be
        // created has none to check.
        if (groupRow is null
            || r.StatusGroup is null
            || r.StatusGroup.Outcome == WorkflowBundleRowOutcome.WillCreate
            || r.StatusGroup.Id is not { } groupId)
            return;

        var named = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rule in RulesToCreate(definition, r))
        {
            // A rule's conditions and all its action parameters are searched as one text.
            var text = rule.ConditionsJson + " " + string.Join(" ", rule.Actions.Select(a => a.ParametersJson));
            foreach (var state in groupRow.States)
            {
                // A code counts as named only as a whole token: the lookarounds reject a lowercase
                // letter, digit or underscore on either side. A code "open" is therefore not found
                // inside "reopen".
                if (Regex.IsMatch(text, "(?<![a-z0-9_])" + Regex.Escape(state.Code) + "(?![a-z0-9_])"))
                    named.Add(state.Code);
            }
        }

        // No state named, so there is nothing to query.
        if (named.Count == 0)
            return;

        // Stored state names are compared with the catalog codes. Of the hidden ones, the state
        // with the lowest sort order is reported.
        var hidden = await db.TicketStateDefinitions.AsNoTracking()
            .Where(s => s.GroupKey == groupId && !s.IsActive && named.Contains(s.Name))
            .OrderBy(s => s.SortOrder)
            .Select(s => new { s.DisplayNameAr, s.DisplayNameEn })
            .FirstOrDefaultAsync(ct);

        if (hidden is not null)
            throw new DomainException(
                "WORKFLOW_BUNDLE_ROW_INACTIVE",
                "This workflow needs the status '" + hidden.DisplayNameEn + "', which is hidden. Show it first.")
            {
                Details = new { kind = "StatusState", nameAr = hidden.DisplayNameAr, nameEn = hidden.DisplayNameEn },
            };
    }

    private static async Task EnsurePrintDocumentsAsync(
        ITenantDbContext db, Guid tenantId, WorkflowBundleDefinition definition, Resolution r, CancellationToken ct)
    {
        // Distinct document keys from the actions of the rules to be created; actions with no key
        // drop out.
        var keys = RulesToCreate(definition, r)
            .SelectMany(rule => rule.Actions)
            .Select(a => a.PrintDocumentKey)
            .OfType<string>()
            .Distinct()
            .ToList();

        if (keys.Count == 0)
            return;

        // Counts this tenant's documents whose key is one of those wanted. If all are present,
        // nothing is written.
        var present = await db.PrintDocuments.AsNoTracking()
            .CountAsync(d => d.TenantId == tenantId && d.BootstrapKey != null && keys.Contains(d.BootstrapKey), ct);
        if (present == keys.Count)
            return;

        // Otherwise the document bootstrap runs and is saved at once, so EnsureBundleRuleAsync can
        // find the documents by key.
        await PrintDocumentsBootstrap.EnsureDocumentsAsync(db, tenantId, ct);
        await db.SaveChangesAsync(ct);
    }

    // Null when an action names a document the shop does not have.
    internal static async Task<(Guid Id, string Name)?> EnsureBundleRuleAsync(
        ITenantDbContext db, Guid tenantId, WorkflowBundleRuleRow ruleRow, Guid departmentId, CancellationToken ct)
    {
        var actions = new List<(string ActionType, string ParametersJson, int SortOrder, string ExecutionMode)>();
        foreach (var action in ruleRow.Actions)
        {
            var parametersJson = action.ParametersJson;
            var documentKey = action.PrintDocumentKey;
            // A print action's catalog parameters are replaced by JSON that holds only the found
            // document's id.
            if (documentKey is not null)
            {
                var documentId = await db.PrintDocuments.AsNoTracking()
                    .Where(d => d.TenantId == tenantId && d.BootstrapKey == documentKey)
                    .Select(d => (Guid?)d.Id)
                    .FirstOrDefaultAsync(ct);
                // Returning here leaves nothing staged for this rule.
                if (documentId is null)
                    return null;

                // The Guid is formatted in its default hyphenated form inside the JSON string.
                parametersJson = $"{{\"documentId\":\"{documentId}\"}}";
            }

            actions.Add((action.ActionType, parametersJson, action.SortOrder, action.ExecutionMode));
        }

        // Both checks run on the final action list before the rule is built.
        await ChangeTicketStateParameters.EnsureExistsAsync(
            db, tenantId, ruleRow.EventType, actions.Select(a => (a.ActionType, a.ParametersJson)), ct);
        await ExecutePrintDocumentRuleValidator.EnsureValidAsync(
            db, tenantId, ruleRow.EventType, actions.Select(a => (a.ActionType, a.ParametersJson, a.ExecutionMode)), ct);

        // A name clash gets a numbered suffix instead of a refusal.
        var name = await FreeRuleNameAsync(db, tenantId, ruleRow.NameAr, ct);

        var rule = RuleDefinition.Create(
            tenantId, name, ruleRow.EventType, ruleRow.ConditionsJson, ruleRow.SortOrder, false, null, ruleRow.BootstrapKey);
        foreach (var (actionType, parameters, sortOrder, executionMode) in actions)
            rule.AddAction(tenantId, actionType, parameters, sortOrder, executionMode, true, null);

        var departmentIds = ruleRow.ScopedToDepartment
            ? new List<Guid>(1) { departmentId }
            : new List<Guid>();
        // Called with rule.Id before the rule is added to the context, so the id is already set by
        // Create.
        await RuleDepartmentScope.ReplaceAsync(db, tenantId, rule.Id, ruleRow.EventType, departmentIds, ct);

        db.RuleDefinitions.Add(rule);
        // Each rule is saved on its own, so the next rule's FreeRuleNameAsync query sees this
        // name.
        await db.SaveChangesAsync(ct);
        return (rule.Id, name);
    }

    /// <summary>
    /// Builds the same input the editor's validator checks: the group is linked to the one ticket
    /// type, states come from the catalog with no ids, and each transition comes from its tuple's
    /// two items.
    /// </summary>
    private static TicketStatusGroupInput GroupInput(WorkflowBundleStatusGroupRow row, Guid ticketTypeId) =>
        new(
            row.Code, row.NameAr, row.NameEn, row.SortOrder, true,
            [ticketTypeId],
            row.States
                .Select(s => new TicketStatusStateInput(
                    null, s.Code, s.NameAr, s.NameEn, s.Color, s.IsInitial, s.IsTerminal, true, s.SortOrder, s.MoneyEffect))
                .ToList(),
            row.Transitions
                .Select(t => new TicketStatusTransitionInput(t.Item1, t.Item2, null))
                .ToList(),
            null,
            false);

    /// <summary>
    /// Excludes rules that already exist, and rules with no entry because RuleFitsAsync left them
    /// out.
    /// </summary>
    private static IEnumerable<WorkflowBundleRuleRow> RulesToCreate(WorkflowBundleDefinition definition, Resolution r) =>
        definition.Rules.Where(rule =>
            r.Rules.TryGetValue(rule.BootstrapKey, out var resolved)
            && resolved.Outcome == WorkflowBundleRowOutcome.WillCreate);

    // A rule that needs a held close fits an existing status group only when that group has an
    // active state with that money effect.
    private static async Task<bool> RuleFitsAsync(
        ITenantDbContext db, WorkflowBundleRuleRow ruleRow, Resolved? statusGroup, CancellationToken ct)
    {
        // Every rule fits unless it needs a held close and the status group already exists.
        if (!ruleRow.NeedsHeldClose
            || statusGroup is null
            || statusGroup.Outcome == WorkflowBundleRowOutcome.WillCreate
            || statusGroup.Id is not { } groupId)
            return true;

        // Any active state of the group whose money effect closes the ticket is enough.
        return await db.TicketStateDefinitions.AsNoTracking()
            .AnyAsync(s => s.GroupKey == groupId && s.IsActive && s.MoneyEffect == StatusMoneyEffect.ClosesTicket, ct);
    }

    // The name itself, or the name with the first free "(n)" after it.
    private static async Task<string> FreeRuleNameAsync(
        ITenantDbContext db, Guid tenantId, string name, CancellationToken ct)
    {
        // Example: if "X" and "X (2)" are both taken, the loop tries "X (2)" and then returns "X
        // (3)".
        var candidate = name;
        var n = 2;
        // Each round queries the database, so only rules already saved count as taken.
        while (await db.RuleDefinitions.AnyAsync(x => x.TenantId == tenantId && x.Name == candidate, ct))
        {
            candidate = $"{name} ({n})";
            n++;
        }

        return candidate;
    }

    private static async Task MakeDefaultAsync(
        ITenantDbContext db, Guid tenantId, Guid ticketTypeId, Guid departmentId, CancellationToken ct)
    {
        // An inactive or missing ticket type is refused before any flag changes.
        if (!await db.TicketTypes.AsNoTracking()
                .AnyAsync(t => t.TenantId == tenantId && t.Id == ticketTypeId && t.IsActive, ct))
            throw new DomainException(
                "CANNOT_DEFAULT_INACTIVE_TICKET_TYPE",
                "Cannot make an inactive ticket type the default. Activate it first.");

        // Both updates run in bulk, outside the change tracker. Clearing the others first leaves
        // the chosen type as the tenant's only default.
        await db.TicketTypes
            .Where(t => t.TenantId == tenantId && t.IsDefault && t.Id != ticketTypeId)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.IsDefault, false), ct);

        await db.TicketTypes
            .Where(t => t.TenantId == tenantId && t.Id == ticketTypeId)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.IsDefault, true), ct);

        // The department's default flag is set through the department service.
        await DepartmentConfigurationService.SetDefaultAsync(db, tenantId, departmentId, ct);
    }

    private sealed record Resolved(
        WorkflowBundleRowKind Kind,
        string RowKey,
        WorkflowBundleRowOutcome Outcome,
        Guid? Id,
        string NameAr,
        string NameEn,
        bool IsActive = true)
    {
        /// <summary>
        /// True for both Exists and ReusesOwnerRow; the inactive checks use it to ignore rows still
        /// to be created.
        /// </summary>
        public bool Exists => Outcome != WorkflowBundleRowOutcome.WillCreate;

        // An existing row that is switched off shows as such on the preview; the apply reads Outcome.
        public WorkflowBundleRowOutcome PreviewOutcome =>
            !Exists || IsActive ? Outcome : WorkflowBundleRowOutcome.ExistsInactive;

        /// <summary>
        /// A WillCreate row would map to Guid.Empty, but ApplyCoreAsync passes only rows that are
        /// not WillCreate.
        /// </summary>
        public WorkflowBundleResultRow ToResult() =>
            new(Kind, RowKey, Id ?? Guid.Empty, NameAr, NameEn);
    }

    /// <summary>
    /// Filled once by ResolveAsync. TicketType and Department are always assigned there before
    /// anything reads them.
    /// </summary>
    private sealed class Resolution
    {
        /// <summary>
        /// Keyed by the bundle's entity type bootstrap keys, compared ordinally.
        /// </summary>
        public Dictionary<string, Resolved> EntityTypes { get; } = new(StringComparer.Ordinal);
        public Resolved? Screen { get; set; }
        public Resolved? Numerator { get; set; }
        public Resolved TicketType { get; set; } = null!;
        public Resolved Department { get; set; } = null!;
        /// <summary>Null for a bundle that contributes no status group (<see cref="WorkflowBundleStatusGroupRow"/>).</summary>
        public Resolved? StatusGroup { get; set; }
        /// <summary>
        /// Holds only rules that already exist or that fit the status group.
        /// </summary>
        public Dictionary<string, Resolved> Rules { get; } = new(StringComparer.Ordinal);

        /// The rows in the order they are built.
        public IEnumerable<Resolved> InOrder()
        {
            foreach (var row in EntityTypes.Values)
                yield return row;
            if (Screen is not null)
                yield return Screen;
            if (Numerator is not null)
                yield return Numerator;
            yield return TicketType;
            yield return Department;
            if (StatusGroup is not null)
                yield return StatusGroup;
            foreach (var rule in Rules.Values)
                yield return rule;
        }
    }

    /// <summary>
    /// Group 1 captures one to six ASCII digits after either of the two prefix words and
    /// whitespace. IgnoreCase makes the English word match in any case.
    /// </summary>
    private static readonly Regex TableName = new(@"^(?:طاولة|Table)\s+([0-9]{1,6})$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
