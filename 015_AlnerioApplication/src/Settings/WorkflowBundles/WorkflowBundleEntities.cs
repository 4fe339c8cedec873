using Alnerio.Domain.Automation.Enums;

namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>الحالة كما تُعبّأ من الحزمة.</summary>
public sealed record WorkflowBundleStateRow(
    string Code,
    string NameAr,
    string NameEn,
    string Color,
    bool IsInitial,
    bool IsTerminal,
    int SortOrder,
    StatusMoneyEffect MoneyEffect = StatusMoneyEffect.None);

/// <summary>مجموعة حالات من الحزمة مع حالاتها وانتقالاتها.</summary>
public sealed record WorkflowBundleStatusGroupRow(
    string BootstrapKey,
    string Code,
    string NameAr,
    string NameEn,
    int SortOrder,
    IReadOnlyList<WorkflowBundleStateRow> States,
    IReadOnlyList<(string FromKey, string ToKey)> Transitions);
