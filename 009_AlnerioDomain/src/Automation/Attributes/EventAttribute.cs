namespace Alnerio.Domain.Automation.Attributes;

/// <summary>Names and describes the rule event a type stands for (documentation for the rule catalog).</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class EventAttribute : Attribute
{
    public string Code { get; }
    public string? Description { get; }

    public EventAttribute(string code, string? description = null)
    {
        Code = code;
        Description = description;
    }
}
