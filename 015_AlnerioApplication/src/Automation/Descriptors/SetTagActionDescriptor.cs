/*
 * Describes the SetTag action, which needs two plain-string parameters, a tag name and a tag
 * value, both required.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public class SetTagActionDescriptor : IActionTypeDescriptor
{
    public string ActionType => "SetTag";
    public string DisplayNameAr => "إضافة وسم";
    public string DisplayNameEn => "Add a tag";

    public IReadOnlyList<ActionParameterDescriptor> Parameters { get; } = new List<ActionParameterDescriptor>
    {
        new("tagName", "اسم العلامة", "Tag Name", ActionParameterType.String, IsRequired: true),
        new("tagValue", "قيمة العلامة", "Tag Value", ActionParameterType.String, IsRequired: true)
    };
}
