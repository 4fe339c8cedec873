/*
 * Describes the ChangeTicketState action: its key, Arabic and English labels, and four parameters.
 * A status group and a target status are required references, while a source-status filter and a
 * forward-only flag are optional.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public class ChangeTicketStateActionDescriptor : IActionTypeDescriptor
{
    public string ActionType => "ChangeTicketState";
    public string DisplayNameAr => "تغيير الحالة";
    public string DisplayNameEn => "Change State";

    /// <summary>
    /// The fourth positional argument takes the place of the named IsRequired flag, so the last two
    /// parameters are optional, and forwardOnly falls back to false when unset.
    /// </summary>
    public IReadOnlyList<ActionParameterDescriptor> Parameters { get; } = new List<ActionParameterDescriptor>
    {
        new("groupCode", "مجموعة الحالات", "Status Group", ActionParameterType.EntityReference, IsRequired: true),
        new("stateCode", "الحالة", "Status", ActionParameterType.EntityReference, IsRequired: true),
        new("onlyFromCodes", "من هذه الحالات فقط", "Only From Statuses", ActionParameterType.String, false),
        new("forwardOnly", "إلى الأمام فقط", "Forward Only", ActionParameterType.Boolean, false, DefaultValue: false)
    };
}
