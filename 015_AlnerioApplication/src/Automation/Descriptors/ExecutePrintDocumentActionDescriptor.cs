/*
 * Describes the ExecutePrintDocument action, which takes exactly one required parameter: a
 * documentId given as an entity reference.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public class ExecutePrintDocumentActionDescriptor : IActionTypeDescriptor
{
    public string ActionType => "ExecutePrintDocument";
    public string DisplayNameAr => "طباعة مستند";
    public string DisplayNameEn => "Print Document";

    public IReadOnlyList<ActionParameterDescriptor> Parameters { get; } = new List<ActionParameterDescriptor>
    {
        new("documentId", "مستند الطباعة", "Print Document", ActionParameterType.EntityReference, IsRequired: true)
    };
}
