/*
 * Describes the UpdateEntityState action, labelled as changing a table's or item's state. It
 * requires ticket.id and two parameters: the entity type as a reference and the new state as a
 * string.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public class UpdateEntityStateActionDescriptor : IActionTypeDescriptor
{
    public string ActionType => "UpdateEntityState";
    public string DisplayNameAr => "تغيير حالة الطاولة أو العنصر";
    public string DisplayNameEn => "Update Entity";

    public IReadOnlyList<string> RequiredFacts { get; } = ["ticket.id"];

    public IReadOnlyList<ActionParameterDescriptor> Parameters { get; } = new List<ActionParameterDescriptor>
    {
        new("entityType", "نوع عنصر الربط", "Entity Type", ActionParameterType.EntityReference, IsRequired: true),
        new("newState", "الحالة الجديدة", "New State", ActionParameterType.String, IsRequired: true),
    };
}
