using Alnerio.Domain.Automation.Entities;
using System.Linq;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>
/// Pairs a <see cref="TicketStateGroup"/> with the states it contains and, optionally, the id of the
/// state currently held in that group. When <see cref="CurrentStateId"/> is null, <see cref="Current"/>
/// is null as well.
/// </summary>
public sealed record ApplicableGroup(TicketStateGroup Group, bool IsMain, IReadOnlyList<TicketStateDefinition> States, Guid? CurrentStateId)
{
    /// <summary>
    /// Computed on each read, not stored.
    /// </summary>
    public TicketStateDefinition? Current
    {
        get
        {
            if (CurrentStateId is not { } id)
                return null;
            // Yields null when the id matches none of States, so a non-null CurrentStateId does
            // not guarantee a non-null Current.
            return States.FirstOrDefault(s => s.Id == id);
        }
    }
}
