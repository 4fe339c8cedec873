using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Automation.Enums;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>
/// Finds the status that carries a money effect. The branches ask for the EFFECT, not a name.
///
/// The lowest sort order wins; ties are broken by ordinal name (or code).
/// </summary>
public static class StatusEffectPicks
{
    /// <summary>
    /// Inactive states never win. With two active ClosesTicket states at sort order 1 named "b" and
    /// "a", "a" is picked because ordinal comparison ranks it first; no match gives null.
    /// </summary>
    public static TicketStateDefinition? Pick(
        IEnumerable<TicketStateDefinition> states, StatusMoneyEffect effect) =>
        states.Where(s => s.IsActive && s.MoneyEffect == effect)
              .OrderBy(s => s.SortOrder)
              .ThenBy(s => s.Name, StringComparer.Ordinal)
              .FirstOrDefault();

    /// <summary>
    /// Same rule for DTOs, where the effect is held as its enum name and ties fall back to the
    /// ordinal code.
    /// </summary>
    public static TicketStatusStateDto? Pick(
        IEnumerable<TicketStatusStateDto> states, StatusMoneyEffect effect)
    {
        var name = effect.ToString();
        return states.Where(s => s.IsActive && s.MoneyEffect == name)
                     .OrderBy(s => s.SortOrder)
                     .ThenBy(s => s.Code, StringComparer.Ordinal)
                     .FirstOrDefault();
    }

    /// <summary>
    /// False when no state is current or the current id is not among the given states.
    /// </summary>
    public static bool HoldsAny(
        IEnumerable<TicketStateDefinition> states, Guid? currentStateId, StatusMoneyEffect effect) =>
        currentStateId is { } id && states.Any(s => s.Id == id && s.MoneyEffect == effect);
}
