namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// The data type of an action parameter. Used by the UI to render
/// a bespoke editor and by the server to validate input values.
/// </summary>
public enum ActionParameterType
{
    String,
    Number,
    Boolean,
    Select,
    EntityReference
}
