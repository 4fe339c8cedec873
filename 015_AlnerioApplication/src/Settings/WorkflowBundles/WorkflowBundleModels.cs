using System.Text.Json;

namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>
/// Canonical export order + the inclusion filter for tables <c>settings.export_workflow_bundle</c>
/// / <c>settings.import_workflow_bundle</c> carry. Schema-identical across library customers — so a
/// table is either safe to carry (always identical) or excluded (varies per tenant).
///
/// <para><b>Excluded, by design:</b> <c>factories</c> / <c>factory_departments</c> /
/// <c>workflow_profiles</c> / <c>workflow_profile_factories</c> (factory data genuinely varies per
/// client), <c>users</c> / <c>roles</c> / <c>role_claims</c> / <c>user_factories</c> / <c>user_roles</c>
/// / <c>user_role_factories</c> (identity), <c>site_settings</c> / <c>ticket_custom_tab_types</c>
/// (locale + per-client tab presentation), <c>access_rule_*</c> / <c>print_rule</c> (a workflow
/// player declares its rules <i>involve</i> an access/print rule but doesn't carry the whole
/// access-rule engine), <c>system_modules</c> / <c>system_permissions</c> / the Ticket entity tab ↔
/// permission links (system surface, not library-owned configuration). The per-player import menu
/// (e.g. <c>enrollment-import.yaml</c>) enumerates each table it carries; the numerator-only /
/// type-only menus carry subsets accordingly.</para>
/// </summary>
public static class WorkflowBundleTables
{
    /// <summary>
    /// Order matters: a table comes after every table it depends on, so entity types precede
    /// screens and instances, numerators precede ticket types, and state groups precede their
    /// definitions and transitions. Importing in this order lets each row resolve references to
    /// rows already created or reused. Adding a table means placing it after its dependencies, not
    /// appending it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "entity_types",
        "entity_screens",
        "entity_instances",
        "entity_screen_items",
        "ticket_numerators",
        "ticket_types",
        "ticket_type_required_entity_types",
        "departments",
        "ticket_state_groups",
        "ticket_state_definitions",
        "ticket_state_transitions",
        "ticket_state_group_ticket_types",
        "ticket_status_values",
        "ticket_status_history",
        "rule_definitions",
        "rule_actions",
        "rule_departments"
    ];
}

// WorkflowBundleRowOutcome: declared once, in WorkflowBundleRowOutcome.cs (the values callers use).

/// <summary>Dry-run outcome for one (kind, row-key) pair.</summary>
/// <param name="ExistingId">The customer's row id when it already exists locally; null for Created.</param>
public sealed record WorkflowBundlePreviewRow(
    WorkflowBundleRowKind Kind,
    string RowKey,
    string? NameAr,
    string? NameEn,
    WorkflowBundleRowOutcome Outcome,
    Guid? ExistingId);

/// <summary>The dry-run breakdown for a whole bundle — what a commit <i>would</i> import, without writing.</summary>
/// <param name="State">Fresh install / a prior version / already imported (see <see cref="WorkflowBundleState"/>).</param>
public sealed record WorkflowBundlePreview(
    string BundleKey,
    string NameAr,
    string NameEn,
    WorkflowBundleState State,
    IReadOnlyList<WorkflowBundlePreviewRow> Rows);

/// <summary>One materialised row of an import result, identified by its natural row key.</summary>
/// <param name="Id">The row's customer-side id (existing when Reused, newly minted when Created).</param>
/// <param name="NameAr">Arabic display name.</param>
/// <param name="NameEn">English display name.</param>
public sealed record WorkflowBundleResultRow(
    WorkflowBundleRowKind Kind,
    string RowKey,
    Guid Id,
    string? NameAr,
    string? NameEn);

/// <summary>The full outcome of a commit: every row grouped by how the merge treated it.</summary>
public sealed record WorkflowBundleResult(
    string BundleKey,
    IReadOnlyList<WorkflowBundleResultRow> Created,
    IReadOnlyList<WorkflowBundleResultRow> Reused,
    IReadOnlyList<WorkflowBundleResultRow> Kept);

/// <summary>
/// Tuning for the dry-run + commit endpoints. None of it affects the bundle contents themselves — every
/// supplied option stamps the destination's <i>import record</i> (e.g. who did it) or chooses whether the
/// bundle lands default (which is what drives the ticket creation form). Defaults reproduce the historical
/// behaviour: anonymous audit trail, not marked default.
/// </summary>
public sealed record WorkflowBundleApplyOptions(
    int TableCount = 0,
    bool MakeDefault = false,
    Guid? ActorUserId = null)
{
    /// <summary>
    /// Shared instance equal to the parameterless constructor: TableCount 0, MakeDefault false,
    /// ActorUserId null. Because records have value equality, a caller passing new
    /// WorkflowBundleApplyOptions() compares equal to Default. Any change to the constructor
    /// defaults also changes this instance and every caller that relies on it.
    /// </summary>
    public static readonly WorkflowBundleApplyOptions Default = new();
}
