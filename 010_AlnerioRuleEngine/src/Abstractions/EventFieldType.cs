namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// The type of a resolvable event field. Used by the UI to render
/// type-appropriate pickers and by the server to validate reference paths.
/// </summary>
/// <remarks>
/// The event descriptors name the same kinds in a second vocabulary (Text, Decimal, Bool, Id,
/// IdList...); those names are aliases of the kinds above them, so both read one value.
/// </remarks>
public enum EventFieldType
{
    String,
    Number,
    Boolean,
    Guid,
    DateTime,
    GuidList,

    Text = String,
    Decimal = Number,
    Numeric = Number,
    Bool = Boolean,
    Id = Guid,
    Date = DateTime,
    IdList = GuidList,
    StringList = GuidList
}
