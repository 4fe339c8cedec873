/*
 * Describes the ShowMessage action. It takes a required message text and an optional severity
 * string.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public class ShowMessageActionDescriptor : IActionTypeDescriptor
{
    public string ActionType => "ShowMessage";
    public string DisplayNameAr => "عرض رسالة";
    public string DisplayNameEn => "Show Message";

    public IReadOnlyList<ActionParameterDescriptor> Parameters { get; } = new List<ActionParameterDescriptor>
    {
        new("message", "نص الرسالة", "Message Text", ActionParameterType.String, IsRequired: true),
        new("severity", "النوع", "Severity", ActionParameterType.String, false, "info")
    };
}
