namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>
/// A predefined, self-contained workflow configuration. Pure application data —
/// no transport or persistence concerns.
/// </summary>
public sealed record WorkflowBundleDefinition(
    string Key,
    string NameAr,
    string NameEn,
    IReadOnlyList<WorkflowBundleEntityTypeRow> EntityTypes,
    WorkflowBundleScreenRow? Screen,
    bool CreatesTables,
    WorkflowBundleNumeratorRow? Numerator,
    WorkflowBundleTicketTypeRow? TicketType,
    WorkflowBundleDepartmentRow? Department,
    WorkflowBundleStatusGroupRow? StatusGroup,
    IReadOnlyList<WorkflowBundleRuleRow> Rules
);

/// <summary>
/// An entity type described by a <see cref="WorkflowBundleDefinition"/>.
/// </summary>
public sealed record WorkflowBundleEntityTypeRow(
    string BootstrapKey,
    string NameAr,
    string NameEn,
    string DefaultState,
    string StatesJson
);
