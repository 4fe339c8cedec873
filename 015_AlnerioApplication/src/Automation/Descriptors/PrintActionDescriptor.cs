/*
 * Describes the Print action for receipts. It has no parameters and names ticket.id as its one
 * required fact.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public class PrintActionDescriptor : IActionTypeDescriptor
{
    public string ActionType => "Print";
    public string DisplayNameAr => "طباعة إيصال";
    public string DisplayNameEn => "Print Receipt";

    public IReadOnlyList<string> RequiredFacts { get; } = ["ticket.id"];

    public IReadOnlyList<ActionParameterDescriptor> Parameters { get; } = [];
}
