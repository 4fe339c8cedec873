/*
 * Describes the DeductInventory action for the current ticket. It takes no parameters, names
 * ticket.id as its only required fact and Closed as its only required ticket state.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public class DeductInventoryActionDescriptor : IActionTypeDescriptor
{
    public string ActionType => "DeductInventory";
    public string DisplayNameAr => "خصم مخزون";
    public string DisplayNameEn => "Deduct Inventory";

    public IReadOnlyList<string> RequiredFacts { get; } = ["ticket.id"];
    /// <summary>
    /// Unlike RequiredFacts, this is typed as a collection rather than a list, so it exposes no
    /// index order.
    /// </summary>
    public IReadOnlyCollection<string> RequiredTicketStates { get; } = ["Closed"];

    public IReadOnlyList<ActionParameterDescriptor> Parameters { get; } = new List<ActionParameterDescriptor>
    {
        // No parameters - deducts inventory for current ticket
    };
}
