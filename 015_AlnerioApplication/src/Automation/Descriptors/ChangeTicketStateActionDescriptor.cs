using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public class ChangeTicketStateActionDescriptor : IActionTypeDescriptor
{
    /// <summary>
    /// ActionType is the key stored with a rule action, so renaming it would orphan existing rules.
    /// </summary>
    public string ActionType => "ChangeTicketState";
    public string DisplayNameAr => "تغيير الحالة";
    public string DisplayNameEn => "Change State";

    /// <summary>
    /// groupCode and stateCode are required, while onlyFromCodes narrows the source statuses and
    /// forwardOnly defaults to false.
    /// </summary>
    public IReadOnlyList<ActionParameterDescriptor> Parameters { get; } = new List<ActionParameterDescriptor>
    {
        new("groupCode", "مجموعة الحالات", "Status Group", ActionParameterType.EntityRef, required: true),
        new("stateCode", "الحالة", "Status", ActionParameterType.EntityRef, required: true),
        new("onlyFromCodes", "من هذه الحالات فقط", "Only From Statuses", ActionParameterType.String),
        new("forwardOnly", "إلى الأمام فقط", "Forward Only", ActionParameterType.Bool, DefaultValue: false)
    };
}
