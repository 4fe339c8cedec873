using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Printing.Transport;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Commands;

/// <summary>
/// Clears the default flag on the tenant's other printers of the same
/// <c>(Branch, PrinterType)</c> as the printer being kept as default.
/// </summary>
internal static class PrinterDefaults
{
    /// <summary>
    /// Only printers still flagged as default are loaded, and keep is excluded by Id. The query is
    /// tracked, so the changes below persist only when the caller saves the context.
    /// </summary>
    public static async Task ClearOthersAsync(ITenantDbContext db, Guid tenantId,
        Printer keep, CancellationToken ct)
    {
        var others = await db.Printers
            .Where(p => p.TenantId == tenantId && p.BranchId == keep.BranchId
                     && p.PrinterType == keep.PrinterType
                     && p.IsDefault && p.Id != keep.Id)
            .ToListAsync(ct);

        foreach (var p in others) p.SetDefault(false);
    }
}

/// <summary>
/// The File-mode target rule: a folder NAME, never a path.
/// </summary>
internal static class PrinterFileTargetRule
{
    public const string Message =
        "A File-mode printer's target must be the name of one folder (letters, " +
        "digits, spaces, - _ . ( ), at most 64 characters), not a path.";

    /// <summary>
    /// The comparison ignores case, so "file" and "FILE" both select the folder-name rule.
    /// </summary>
    public static bool AppliesTo(string printMode) =>
        string.Equals(printMode, nameof(PrintMode.File), StringComparison.OrdinalIgnoreCase);

    public static bool IsValid(string connectionTarget) =>
        FileOutputFolder.IsValidTarget(connectionTarget);
}

/// <summary>
/// The Raw / Driver target rule: a LOCAL queue, not a network path such as
/// <c>\\computer\printer</c>.
/// </summary>
internal static class PrinterQueueTargetRule
{
    public const string Message =
        "A printer's queue must be a printer on that computer, not a network path (\\\\computer\\printer).";

    /// <summary>
    /// Raw and Driver share this rule, matched without regard to case. Any other mode is not
    /// checked by it.
    /// </summary>
    public static bool AppliesTo(string printMode) =>
        string.Equals(printMode, nameof(PrintMode.Raw), StringComparison.OrdinalIgnoreCase) ||
        string.Equals(printMode, nameof(PrintMode.Driver), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This rule rejects only what IsNetworkPath flags. Any other target passes here.
    /// </summary>
    public static bool IsValid(string connectionTarget) =>
        !PrintQueueNames.IsNetworkPath(connectionTarget);
}
