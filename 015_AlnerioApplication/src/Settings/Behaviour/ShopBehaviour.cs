/*
 * Holds a tenant's till behaviour settings as an immutable record and reads them from the
 * TenantSettings table. LoadAsync projects the tenant's row straight into the constructor in one
 * no-tracking query. When no row matches, it falls back to the shared Defaults instance, so
 * callers never receive null. The explicit constructor and Deconstruct act like a positional
 * record: instances can be built and unpacked by position, while the init-only properties allow
 * `with` copies. ConfirmAboveJobs turns a threshold of zero or less into null.
 */
using Microsoft.EntityFrameworkCore;

using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Settings.Behaviour;

/// <summary>
/// The shop's behavioural till settings (the calendar settings — zone and trading-day cutoff —
/// are set by <see cref="SetBusinessDaySettingsCommand"/>).
///
/// Defaults describe shop behaviour TODAY: a shop with no TenantSettings row behaves exactly
/// as the defaults below.
/// </summary>
public sealed record ShopBehaviour
{
    /// <summary>
    /// LoadAsync hands back this same instance whenever the tenant has no row, so it is shared
    /// across calls. The init-only properties stop it from being changed in place; callers must
    /// copy it with `with`. Since ConfirmPrintJobsAbove is 4 here, ConfirmAboveJobs yields 4 for a
    /// tenant without a row.
    /// </summary>
    public static readonly ShopBehaviour Defaults = new(
        ShowChangeDuePanel: true,
        ChangeDueAutoDismissSeconds: 0,
        ConfirmUnsentBeforePay: true,
        ShowTillModuleJumps: true,
        ShowClosedTodayTab: true,
        ReopenHeldEntitiesPolicy: "ask",
        ConfirmPrintJobsAbove: 4,
        PrintKitchenVoidSlips: true,
        RefundReasonRequired: true);

    /// <summary>
    /// The parameter order must match the positional projection in LoadAsync. Swapping two
    /// parameters of the same type, such as two bools, would still compile but would silently swap
    /// the values read from the database.
    /// </summary>
    public ShopBehaviour(
        bool ShowChangeDuePanel,
        int ChangeDueAutoDismissSeconds,
        bool ConfirmUnsentBeforePay,
        bool ShowTillModuleJumps,
        bool ShowClosedTodayTab,
        string ReopenHeldEntitiesPolicy,
        int ConfirmPrintJobsAbove,
        bool PrintKitchenVoidSlips,
        bool RefundReasonRequired)
    {
        this.ShowChangeDuePanel = ShowChangeDuePanel;
        this.ChangeDueAutoDismissSeconds = ChangeDueAutoDismissSeconds;
        this.ConfirmUnsentBeforePay = ConfirmUnsentBeforePay;
        this.ShowTillModuleJumps = ShowTillModuleJumps;
        this.ShowClosedTodayTab = ShowClosedTodayTab;
        this.ReopenHeldEntitiesPolicy = ReopenHeldEntitiesPolicy;
        this.ConfirmPrintJobsAbove = ConfirmPrintJobsAbove;
        this.PrintKitchenVoidSlips = PrintKitchenVoidSlips;
        this.RefundReasonRequired = RefundReasonRequired;
    }

    public bool ShowChangeDuePanel { get; init; }
    public int ChangeDueAutoDismissSeconds { get; init; }
    public bool ConfirmUnsentBeforePay { get; init; }
    public bool ShowTillModuleJumps { get; init; }
    public bool ShowClosedTodayTab { get; init; }
    public string ReopenHeldEntitiesPolicy { get; init; }
    public int ConfirmPrintJobsAbove { get; init; }
    public bool PrintKitchenVoidSlips { get; init; }
    public bool RefundReasonRequired { get; init; }

    /// <summary>Null when no print-job confirmation threshold applies (<see cref="ConfirmPrintJobsAbove"/> ≤ 0).</summary>
    public int? ConfirmAboveJobs => ConfirmPrintJobsAbove <= 0 ? null : ConfirmPrintJobsAbove;

    /// <summary>
    /// The out parameters follow the constructor's order, so `var (a, b, ...) = behaviour` returns
    /// the values in the same positions they were built with.
    /// </summary>
    public void Deconstruct(
        out bool ShowChangeDuePanel,
        out int ChangeDueAutoDismissSeconds,
        out bool ConfirmUnsentBeforePay,
        out bool ShowTillModuleJumps,
        out bool ShowClosedTodayTab,
        out string ReopenHeldEntitiesPolicy,
        out int ConfirmPrintJobsAbove,
        out bool PrintKitchenVoidSlips,
        out bool RefundReasonRequired)
    {
        ShowChangeDuePanel = this.ShowChangeDuePanel;
        ChangeDueAutoDismissSeconds = this.ChangeDueAutoDismissSeconds;
        ConfirmUnsentBeforePay = this.ConfirmUnsentBeforePay;
        ShowTillModuleJumps = this.ShowTillModuleJumps;
        ShowClosedTodayTab = this.ShowClosedTodayTab;
        ReopenHeldEntitiesPolicy = this.ReopenHeldEntitiesPolicy;
        ConfirmPrintJobsAbove = this.ConfirmPrintJobsAbove;
        PrintKitchenVoidSlips = this.PrintKitchenVoidSlips;
        RefundReasonRequired = this.RefundReasonRequired;
    }

    /// <summary>
    /// The tenant's behaviour, in ONE query shaped by a projection. No row = the defaults.
    /// </summary>
    public static async Task<ShopBehaviour> LoadAsync(ITenantDbContext db, Guid tenantId, CancellationToken ct)
        => await db.TenantSettings.AsNoTracking()
            .Where(s => s.TenantId == tenantId)
            .Select(s => new ShopBehaviour(
                s.ShowChangeDuePanel,
                s.ChangeDueAutoDismissSeconds,
                s.ConfirmUnsentBeforePay,
                s.ShowTillModuleJumps,
                s.ShowClosedTodayTab,
                s.ReopenHeldEntitiesPolicy,
                s.ConfirmPrintJobsAbove,
                s.PrintKitchenVoidSlips,
                s.RefundReasonRequired))
            .FirstOrDefaultAsync(ct)
        ?? Defaults;
}
