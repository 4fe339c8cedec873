namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>إجراء قاعدة من الحزمة.</summary>
public sealed record WorkflowBundleRuleActionRow(
    string ActionType,
    string ParametersJson,
    int SortOrder,
    string ExecutionMode = "Transactional",
    // مفتاح مستند الطباعة، اختياري.
    string? PrintDocumentKey = null);

/// <summary>قاعدة من الحزمة بشروطها بصيغة JSON وإجراءاتها.</summary>
public sealed record WorkflowBundleRuleRow(
    string BootstrapKey,
    string NameAr,
    string NameEn,
    string EventType,
    string ConditionsJson,
    int SortOrder,
    IReadOnlyList<WorkflowBundleRuleActionRow> Actions,
    bool ScopedToDepartment = true,
    bool NeedsHeldClose = false);
