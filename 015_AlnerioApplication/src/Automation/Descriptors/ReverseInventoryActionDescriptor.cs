/*
 * Describes the ReverseInventory action, the inverse of DeductInventory. It takes no parameters,
 * requires ticket.id and lists Open and Voided as its required ticket states.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public class ReverseInventoryActionDescriptor : IActionTypeDescriptor
{
    public string ActionType => "ReverseInventory";
    public string DisplayNameAr => "استرجاع مخزون";
    public string DisplayNameEn => "Reverse Inventory";

    public IReadOnlyList<string> RequiredFacts { get; } = ["ticket.id"];
    /// <summary>
    /// Two states are listed here, against the single Closed state that DeductInventory requires.
    /// </summary>
    public IReadOnlyCollection<string> RequiredTicketStates { get; } = ["Open", "Voided"];

    public IReadOnlyList<ActionParameterDescriptor> Parameters { get; } = new List<ActionParameterDescriptor>
    {
        // No parameters - reverses inventory for current ticket
    };
}
