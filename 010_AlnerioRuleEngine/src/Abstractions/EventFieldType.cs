namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// The type of a resolvable event field. Used by the UI to render
/// type-appropriate pickers and by the server to validate reference paths.
/// </summary>
public enum EventFieldType
{
    String,
    Number,
    Boolean,
    Guid,
    DateTime,
    GuidList
}
