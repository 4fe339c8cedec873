/*
 * Describes the SendToKds action. It takes no parameters and relies on two facts, the ticket id
 * and the current order line id.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public class SendToKdsActionDescriptor : IActionTypeDescriptor
{
    public string ActionType => "SendToKds";
    public string DisplayNameAr => "إرسال لشاشة المطبخ";
    public string DisplayNameEn => "Send to Kitchen Display";

    /// <summary>
    /// Requiring orderLine.id as well as ticket.id ties this action to a specific order line.
    /// </summary>
    public IReadOnlyList<string> RequiredFacts { get; } = ["ticket.id", "orderLine.id"];

    public IReadOnlyList<ActionParameterDescriptor> Parameters { get; } = new List<ActionParameterDescriptor>
    {
        // No parameters - uses current orderLine fact
    };
}
