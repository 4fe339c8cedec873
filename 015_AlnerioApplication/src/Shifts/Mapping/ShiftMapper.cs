using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Domain.Shifts.Aggregates;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Shifts.Mapping;

public static class ShiftMapper
{
    /// <summary>
    /// Resolves a drawer's display name before mapping. A drawer is a shift's identity on its
    /// own terms (v58), so the cashier and the back office call it by the same name instead of
    /// the "Terminal ###" they'd otherwise both show.
    /// </summary>
    public static ShiftDto ToDto(Shift model, IReadOnlyDictionary<Guid, string> drawerNames)
        => ToDto(model) with { DrawerName = model.DrawerTerminalId is { } id ? drawerNames.GetValueOrDefault(id) : null };

    /// <summary>
    /// Looks up the names for a set of shifts' drawers in one round-trip, scoped to this tenant.
    /// Absent names are the common case — near every shift is a branch shift with no drawer.
    /// </summary>
    public static async Task<Dictionary<Guid, string>> DrawerNamesAsync(
        ITenantDbContext db, IEnumerable<Shift> shifts, CancellationToken ct)
    {
        // Only distinct drawer ids are queried; shifts without a drawer drop out here.
        var ids = shifts.Select(s => s.DrawerTerminalId).OfType<Guid>().Distinct().ToList();
        // Skips the database round-trip when no shift has a drawer.
        if (ids.Count == 0) return [];

        return await db.Terminals.AsNoTracking()
            .Where(t => ids.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);
    }

    public static ShiftDto ToDto(Shift model)
    {
        var movements = model.CashMovements.Select(c => new CashMovementDto(
            c.Id,
            c.ShiftId,
            c.Type,
            c.Amount,
            c.Reason,
            c.CreatedByUserId,
            c.CreatedAt,
            c.TerminalId)).ToList();

        return new ShiftDto(
            model.Id,
            model.BranchId,
            model.TerminalId,
            model.UserId,
            model.Status,
            model.OpenedAt,
            model.ClosedAt,
            model.OpeningBalance,
            model.ExpectedCash,
            model.ActualCash,
            model.Variance,
            model.Notes,
            movements,
            DrawerFiguresRedacted: false,
            ExpectedCashNegative: model.Status == "Closed" && model.ExpectedCash < 0,
            model.Scope,
            model.DrawerTerminalId,
            DrawerName: null); // resolved by the query from Terminals
    }

    /// <summary>Declarations a cashier needs to take the drawer; expected figures and the
    /// movement ledger are back-office concerns.</summary>
    public static ShiftDto RedactDrawerFigures(ShiftDto dto) => dto with
    {
        OpeningBalance = 0m,
        ExpectedCash = 0m,
        ActualCash = null,
        Variance = null,
        CashMovements = [],
        DrawerFiguresRedacted = true,
    };
}
