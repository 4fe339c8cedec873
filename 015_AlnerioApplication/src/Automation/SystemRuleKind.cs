namespace Alnerio.Application.Automation;

/// <summary>
/// How a rule stands to the platform (<see cref="SystemRuleCatalog"/>): a Core rule is
/// constitutional, a Default rule is shipped per tenant and may be changed or restored,
/// NotSystem is a tenant's own rule.
/// </summary>
public enum SystemRuleKind
{
    Core,
    Default,
    NotSystem
}
