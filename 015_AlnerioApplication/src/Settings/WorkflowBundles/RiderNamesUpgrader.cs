/*
 * Renames one tenant's rider entity type from the old Arabic name to the new one, along with what
 * depends on it: its ticket links, rule conditions and action parameters, the delivery bundle's
 * ticket type, department and numerator, and the names of seeded rules. UpgradeAsync skips tenants
 * that already carry BackfillKey, runs UpgradeTenantAsync for each remaining tenant, then marks
 * the key and saves. Bulk renames go straight to the database through ExecuteUpdateAsync. Audit
 * and notification rows are only added to the context and are written by the final
 * SaveChangesAsync, before the owned transaction commits. Rule JSON is parsed into node trees and
 * rewritten in place, and rules that fail to parse are reported by name.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Application.Printing;
using Alnerio.Domain.Common.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>
/// One-shot tenant upgrade: the rider entity type of a delivery operation
/// was filed as طيار ("pilot"); it is now مندوب التوصيل ("delivery
/// rider"), and every automation rule that follows the type by name has to
/// follow too. Keyed per tenant in TenantMetadata's backfilled keys.
/// </summary>
/// <remarks>
/// All reads and writes of one tenant run inside an owned transaction:
/// ExecuteUpdate writes, audit rows and notifications are committed together
/// or rolled back together.
/// </remarks>
public static class RiderNamesUpgrader
{
    /// <summary>
    /// The key recording this upgrade on a tenant.
    /// </summary>
    public const string BackfillKey = "names.delivery-riders-v1";

    /// <summary>
    /// Written when at least one row was renamed or at least one rule could not be parsed.
    /// </summary>
    public const string BackfilledAuditAction = "RiderNamesBackfilled";

    /// <summary>
    /// Written when another active entity type already holds the new name, so the rider type, its
    /// links and its rules are left untouched.
    /// </summary>
    public const string SkippedAuditAction = "RiderNamesBackfillSkipped";

    /// <summary>
    /// The field value that marks a compare node in rule conditions as testing the entity type's
    /// name.
    /// </summary>
    private const string EntityTypeNameField = "entity.typeName";

    // The delivery bundle's ticket type, department and numerator carry
    // this name.
    private const string OldRidersBundleNameAr = "توصيل بالطيارين";

    /// <summary>
    /// Replaces OldRidersBundleNameAr in the ticket type, department and numerator names, and
    /// inside rule names through Forward.
    /// </summary>
    private const string NewRidersBundleNameAr = "التوصيل عبر المندوبين";

    // Bundles whose seeded rules name the rider type.
    private static readonly string[] RiderBundleKeys =
        ["delivery_riders", "retail_delivery", "pharmacy_delivery"];

    /// <summary>
    /// AsyncLocal scopes the hook to the current async flow, so a value set in one flow is not seen
    /// by upgrades running concurrently in other flows.
    /// </summary>
    private static readonly AsyncLocal<Func<Task>?> FailBeforeAudit = new();

    internal static Func<Task>? FailBeforeAuditForTests
    {
        get => FailBeforeAudit.Value;
        set => FailBeforeAudit.Value = value;
    }

    /// <summary>
    /// The tenant list is loaded once and filtered in memory. If one tenant's upgrade throws, the
    /// loop stops, so that tenant and every later one stay unmarked and are picked up again on the
    /// next call.
    /// </summary>
    public static async Task UpgradeAsync(
        ITenantDbContext db,
        ILogger logger,
        CancellationToken ct = default)
    {
        var tenants = await db.TenantMetadata.ToListAsync(ct);
        foreach (var tenant in tenants.Where(t => !t.HasAppliedBackfill(BackfillKey)))
        {
            await UpgradeTenantAsync(db, tenant.TenantId, logger, ct);
            // SingleAsync throws when the metadata row for the tenant id is missing or duplicated.
            // When the tenant upgrade owned its transaction, this mark is saved after that commit.
            var row = await db.TenantMetadata.SingleAsync(m => m.TenantId == tenant.TenantId, ct);
            row.MarkBackfillApplied(BackfillKey);
            await db.SaveChangesAsync(ct);
        }
    }

    private static async Task UpgradeTenantAsync(
        ITenantDbContext db,
        Guid tenantId,
        ILogger logger,
        CancellationToken ct)
    {
        // A transaction is begun only when none is active. Under an ambient transaction this
        // variable is null, nothing is committed here, and the caller decides. An owned
        // transaction disposed without CommitAsync rolls back.
        await using var transaction = db.Database.CurrentTransaction is null
            ? await db.Database.BeginTransactionAsync(ct)
            : null;

        var oldType = "طيار";
        var newType = "مندوب التوصيل";

        // Matches the seeded rider type only while it still has the old name. The result is null
        // once the type has been renamed in any way, and the type, link and rule steps are then
        // skipped.
        var riderTypeId = await db.EntityTypes
            .AsNoTracking()
            .Where(t => t.TenantId == tenantId
                && t.BootstrapKey == "wf:shared:entity:rider"
                && t.NameAr == oldType)
            .Select(t => (Guid?)t.Id)
            .FirstOrDefaultAsync(ct);

        // Another active type already carrying the new name keeps the rider
        // type as it is.
        var newNameTaken = riderTypeId.HasValue
            && await db.EntityTypes
                .AsNoTracking()
                .AnyAsync(
                    t => t.TenantId == tenantId
                        && t.Id != riderTypeId
                        && t.IsActive
                        && t.NameAr == newType,
                    ct);

        // Sums the rows affected by every bulk update and rule rewrite. It decides whether the
        // backfill audit row is written.
        var renamed = 0;
        var unreadable = new List<string>();
        var typeRenamed = false;
        if (riderTypeId is { } typeId && !newNameTaken)
        {
            // The old-name filter is repeated here, so a rename that lands between the read above
            // and this update affects 0 rows and leaves typeRenamed false.
            var count = await db.EntityTypes
                .Where(t => t.Id == typeId && t.NameAr == oldType)
                .ExecuteUpdateAsync(s => s.SetProperty(t => t.NameAr, newType), ct);
            renamed += count;
            typeRenamed = count > 0;
        }

        if (typeRenamed && riderTypeId is { } renamedTypeId)
        {
            // Ticket links carry the type's name next to its id; links
            // without an id are matched through the linked entity.
            renamed += await db.TicketEntityLinks
                .Where(l => l.TenantId == tenantId
                    && l.EntityTypeName == oldType
                    && (l.EntityTypeId == renamedTypeId
                        || (l.EntityTypeId == null
                            && db.EntityInstances.Any(e => e.Id == l.EntityId && e.EntityTypeId == renamedTypeId))))
                .ExecuteUpdateAsync(s => s.SetProperty(l => l.EntityTypeName, newType), ct);

            // Rules are followed only after the type row actually changed, so a rule never points
            // at the new name while the type still has the old one.
            renamed += await FollowTypeInRulesAsync(db, tenantId, unreadable, ct);
        }

        // Unlike the type steps, the bundle renames run whether or not the rider type was renamed.
        // A row whose name no longer equals the old name is left as it is.
        renamed += await db.TicketTypes
            .Where(t => t.TenantId == tenantId
                && t.BootstrapKey == "wf:delivery_riders:type"
                && t.NameAr == OldRidersBundleNameAr)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.NameAr, NewRidersBundleNameAr), ct);

        // Checks every department of the tenant. If any one already has the new name, the delivery
        // department keeps the old name.
        var departmentNameTaken = await db.Departments
            .AsNoTracking()
            .AnyAsync(d => d.TenantId == tenantId && d.NameAr == NewRidersBundleNameAr, ct);
        if (!departmentNameTaken)
        {
            renamed += await db.Departments
                .Where(d => d.TenantId == tenantId
                    && d.BootstrapKey == "wf:delivery_riders:dept"
                    && d.NameAr == OldRidersBundleNameAr)
                .ExecuteUpdateAsync(s => s.SetProperty(d => d.NameAr, NewRidersBundleNameAr), ct);
        }

        // Numerators are matched on SystemKey and Name rather than BootstrapKey and NameAr, and no
        // taken-name check precedes this rename.
        renamed += await db.TicketNumerators
            .Where(n => n.TenantId == tenantId
                && n.SystemKey == "wf:delivery_riders:numerator"
                && n.Name == OldRidersBundleNameAr)
            .ExecuteUpdateAsync(s => s.SetProperty(n => n.Name, NewRidersBundleNameAr), ct);

        // Rule names are updated in every run. typeRenamed only gates the rider-linked rule, whose
        // name refers to the type.
        renamed += await RenameRulesAsync(db, tenantId, typeRenamed, ct);

        // The hook is cleared before it is awaited, so it fires at most once. An exception it
        // throws escapes before SaveChangesAsync and the commit, so an owned transaction rolls
        // back.
        if (typeRenamed && FailBeforeAuditForTests is { } failBeforeAudit)
        {
            FailBeforeAuditForTests = null;
            await failBeforeAudit();
        }

        // The skip row is added even when nothing else changed in this run.
        if (newNameTaken)
        {
            db.AuditLog.Add(Audit(tenantId, SkippedAuditAction, new Dictionary<string, object>
            {
                ["reason"] = "Another active entity type already has the new name",
            }));
            logger.LogWarning(
                "RiderNamesUpgrader: tenant {TenantId}: the rider type keeps its name, another active type has the new one",
                tenantId);
        }

        // With 3 rows renamed and one unreadable rule "R", the payload serializes as
        // {"renamed":3,"to":newType,"rulesNotUpdated":["R"]}.
        if (renamed > 0 || unreadable.Count > 0)
        {
            var payload = new Dictionary<string, object>
            {
                ["renamed"] = renamed,
                ["to"] = newType,
            };
            if (unreadable.Count > 0)
            {
                payload["rulesNotUpdated"] = unreadable;
            }

            db.AuditLog.Add(Audit(tenantId, BackfilledAuditAction, payload));
            logger.LogInformation(
                "RiderNamesUpgrader: tenant {TenantId}: {Count} rider rows renamed, {Unreadable} rule(s) could not be read",
                tenantId,
                renamed,
                unreadable.Count);
        }

        if (unreadable.Count > 0)
        {
            // Unreadable rule names are joined with the Arabic comma and passed under the "rules"
            // key to EncodeWithin.
            var message = LocalizedNotification.EncodeWithin(
                "riderRulesNeedAttention",
                new Dictionary<string, object> { ["rules"] = string.Join("، ", unreadable) },
                "rules",
                500);
            // Each manager returned for the tenant gets a separate warning notification in the
            // "automation" category.
            foreach (var managerId in await PrintJobDeadAlerts.ManagersAsync(db, tenantId, ct))
            {
                db.Notifications.Add(Notification.Create(tenantId, managerId, message, "warning", "automation"));
            }
        }

        // This single save writes the audit and notification rows. The bulk updates above were
        // already sent, but inside an owned transaction they become durable only on commit.
        await db.SaveChangesAsync(ct);
        if (transaction is not null)
        {
            await transaction.CommitAsync(ct);
        }
    }

    /// <summary>
    /// Returns how many condition and action rows were rewritten, and adds to unreadable the name
    /// of every visited rule whose condition or any action failed to parse.
    /// </summary>
    private static async Task<int> FollowTypeInRulesAsync(
        ITenantDbContext db,
        Guid tenantId,
        List<string> unreadable,
        CancellationToken ct)
    {
        var oldType = "طيار";

        // While some type still answers to the old name, only the seeded
        // rider rules are followed.
        var oldNameInUse = await db.EntityTypes
            .AsNoTracking()
            .AnyAsync(t => t.TenantId == tenantId && (t.NameAr == oldType || t.NameEn == oldType), ct);

        // All of the tenant's rules are loaded, but only actions of type UpdateEntityState. The
        // lookup yields an empty sequence for rules that have none.
        var rules = await db.RuleDefinitions
            .AsNoTracking()
            .Where(r => r.TenantId == tenantId)
            .Select(r => new RuleRow(r.Id, r.BootstrapKey, r.Name, r.ConditionsJson))
            .ToListAsync(ct);

        var actions = await db.RuleActions
            .AsNoTracking()
            .Where(a => a.TenantId == tenantId && a.ActionType == "UpdateEntityState")
            .Select(a => new ActionRow(a.Id, a.RuleId, a.ParametersJson))
            .ToListAsync(ct);
        var actionsByRule = actions.ToLookup(a => a.RuleId);

        var updated = 0;
        foreach (var rule in rules)
        {
            if (oldNameInUse && !IsSeededRiderRule(rule.BootstrapKey))
            {
                continue;
            }

            // A rule is added to unreadable once, even when its condition and several of its
            // actions all fail to parse.
            var readable = true;
            var (conditionParsed, condition) = RewriteCondition(rule.ConditionsJson);
            readable &= conditionParsed;
            // A null condition means the JSON failed to parse or no compare node changed, and
            // either way nothing is written.
            if (condition is not null)
            {
                updated += await db.RuleDefinitions
                    .Where(r => r.Id == rule.Id)
                    .ExecuteUpdateAsync(s => s.SetProperty(r => r.ConditionsJson, condition), ct);
            }

            foreach (var action in actionsByRule[rule.Id])
            {
                var (parametersParsed, parameters) = RewriteActionParameters(action.ParametersJson);
                readable &= parametersParsed;
                if (parameters is null)
                {
                    continue;
                }

                updated += await db.RuleActions
                    .Where(a => a.Id == action.Id)
                    .ExecuteUpdateAsync(s => s.SetProperty(a => a.ParametersJson, parameters), ct);
            }

            if (!readable)
            {
                unreadable.Add(rule.Name);
            }
        }

        return updated;
    }

    /// <summary>
    /// Returns (false, null) for JSON that does not parse or is not an object, (true, null) when
    /// nothing matched, and (true, json) after at least one compare was rewritten. For example,
    /// {"type":"compare","field":"entity.typeName","value":"طيار"} comes back with the new name as
    /// its value.
    /// </summary>
    internal static (bool Parsed, string? Json) RewriteCondition(string json)
    {
        var root = ParseObject(json);
        if (root is null)
        {
            return (false, null);
        }

        return (true, RewriteComparesIn(root) ? root.ToJsonString() : null);
    }

    /// <summary>
    /// Only the top-level entityType property is checked. Nested occurrences are left unchanged.
    /// </summary>
    internal static (bool Parsed, string? Json) RewriteActionParameters(string json)
    {
        var root = ParseObject(json);
        if (root is null)
        {
            return (false, null);
        }

        if (!IsOldTypeName(root["entityType"]))
        {
            return (true, null);
        }

        root["entityType"] = "مندوب التوصيل";
        return (true, root.ToJsonString());
    }

    /// <summary>
    /// A root that is an array, a scalar or the JSON null makes the cast yield null, so such input
    /// is reported as unparsed, just like a JsonException or an ArgumentException.
    /// </summary>
    private static JsonObject? ParseObject(string json)
    {
        try
        {
            var root = JsonNode.Parse(json) as JsonObject;
            ReadEverything(root);
            return root;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    // Walks the whole tree so that malformed JSON fails while parsing.
    private static void ReadEverything(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            foreach (var property in obj)
            {
                ReadEverything(property.Value);
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                ReadEverything(item);
            }
        }
    }

    /// <summary>
    /// Compare nodes are found at any depth, including inside nested groups, and the walk continues
    /// after the first change. An array value has each matching element replaced: ["طيار","X"]
    /// becomes the new name followed by "X". Descending into the rewritten value cannot match
    /// again, because it now holds the new name.
    /// </summary>
    private static bool RewriteComparesIn(JsonNode? node)
    {
        var changed = false;
        if (node is JsonObject obj)
        {
            if (IsText(obj["type"], "compare") && IsText(obj["field"], EntityTypeNameField))
            {
                if (IsOldTypeName(obj["value"]))
                {
                    obj["value"] = "مندوب التوصيل";
                    changed = true;
                }
                else if (obj["value"] is JsonArray values)
                {
                    for (var i = 0; i < values.Count; i++)
                    {
                        if (IsOldTypeName(values[i]))
                        {
                            values[i] = "مندوب التوصيل";
                            changed = true;
                        }
                    }
                }
            }

            foreach (var property in obj)
            {
                changed |= RewriteComparesIn(property.Value);
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                changed |= RewriteComparesIn(item);
            }
        }

        return changed;
    }

    private static bool IsOldTypeName(JsonNode? node) => IsText(node, "طيار");

    /// <summary>
    /// Only JSON strings can match, and they are compared ordinally. Numbers, objects, arrays and
    /// JSON nulls never match.
    /// </summary>
    private static bool IsText(JsonNode? node, string text) =>
        node is JsonValue value && value.TryGetValue<string>(out var actual) && actual == text;

    /// <summary>
    /// takenNames starts with every current rule name, seeded or not. A target name that is already
    /// present is skipped, and a successful Add reserves that name against later rules in the same
    /// loop.
    /// </summary>
    private static async Task<int> RenameRulesAsync(
        ITenantDbContext db,
        Guid tenantId,
        bool typeRenamed,
        CancellationToken ct)
    {
        var rules = await db.RuleDefinitions
            .AsNoTracking()
            .Where(r => r.TenantId == tenantId)
            .Select(r => new { r.Id, r.BootstrapKey, r.Name })
            .ToListAsync(ct);

        var takenNames = rules.Select(r => r.Name).ToHashSet(StringComparer.Ordinal);
        var renamed = 0;
        foreach (var rule in rules.Where(r => r.BootstrapKey != null))
        {
            var name = RenamedRule(rule.BootstrapKey!, rule.Name, typeRenamed);
            if (name is null || !takenNames.Add(name))
            {
                continue;
            }

            renamed += await db.RuleDefinitions
                .Where(r => r.Id == rule.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(r => r.Name, name), ct);
        }

        return renamed;
    }

    /// <summary>
    /// For example, "wf:retail_delivery:rule:free-delivered" matches, while the same suffix under
    /// an unlisted bundle key does not.
    /// </summary>
    private static bool IsSeededRiderRule(string? key) =>
        key != null && RiderBundleKeys.Any(bundle =>
            key == "wf:" + bundle + ":rule:rider-linked-ar"
            || key == "wf:" + bundle + ":rule:free-delivered"
            || key == "wf:" + bundle + ":rule:free-cancelled");

    /// <summary>
    /// The first bundle whose catalog holds the key decides the result. If Forward leaves the base
    /// name unchanged, or does not produce that bundle's catalog name exactly, null is returned
    /// without trying the other bundles. A name N (2), where Forward(N) equals the catalog name C,
    /// becomes C (2).
    /// </summary>
    internal static string? RenamedRule(string bootstrapKey, string name, bool typeRenamed)
    {
        // Rider-linked rule names refer to the type, so they keep their name unless the type
        // itself was renamed in this run.
        if (!typeRenamed && bootstrapKey.EndsWith(":rule:rider-linked-ar", StringComparison.Ordinal))
        {
            return null;
        }

        // A " (n)" suffix told duplicate names apart; it is carried over.
        var suffix = Regex.Match(name, @" \(\d+\)$");
        // Only a trailing space, parenthesised digits sequence is treated as a suffix. Other
        // parentheses stay part of the base name.
        var baseName = suffix.Success ? name.Substring(0, suffix.Index) : name;
        foreach (var bundleKey in RiderBundleKeys)
        {
            var row = WorkflowBundleCatalog.Find(bundleKey)?.Rules
                .FirstOrDefault(r => r.BootstrapKey == bootstrapKey);
            if (row is null)
            {
                continue;
            }

            var forwarded = Forward(baseName);
            if (forwarded == baseName || forwarded != row.NameAr)
            {
                return null;
            }

            return row.NameAr + (suffix.Success ? suffix.Value : string.Empty);
        }

        return null;
    }

    /// <summary>
    /// The replacements are ordinal and applied in sequence, so each one sees the output of the
    /// ones before it.
    /// </summary>
    private static string Forward(string name) =>
        name.Replace(OldRidersBundleNameAr, NewRidersBundleNameAr, StringComparison.Ordinal)
            .Replace("الطيارون: ", "مندوبو التوصيل: ", StringComparison.Ordinal)
            .Replace("إسناد الطيار (طيار)", "إسناد مندوب التوصيل (مندوب التوصيل)", StringComparison.Ordinal)
            .Replace("إسناد الطيار (Rider)", "إسناد مندوب التوصيل (Rider)", StringComparison.Ordinal)
            .Replace("إتاحة الطيار عند", "إتاحة مندوب التوصيل عند", StringComparison.Ordinal);

    /// <summary>
    /// The payload is serialized with System.Text.Json and the entry is stamped with the current
    /// UTC time.
    /// </summary>
    private static AuditLogEntry Audit(Guid tenantId, string action, Dictionary<string, object> payload) =>
        AuditLogEntry.Create(
            Guid.Empty,
            action,
            JsonSerializer.Serialize(payload),
            DateTime.UtcNow,
            tenantId);

    /// <summary>
    /// These projections carry only the columns the rewrite needs and are read untracked, so
    /// changes reach the database only through the ExecuteUpdateAsync calls.
    /// </summary>
    private sealed record RuleRow(Guid Id, string? BootstrapKey, string Name, string ConditionsJson);

    private sealed record ActionRow(Guid Id, Guid RuleId, string ParametersJson);
}
