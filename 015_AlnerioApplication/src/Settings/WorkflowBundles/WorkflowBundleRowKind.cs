using System.Text.Json.Serialization;

namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>
/// What workflow-bundle rows are made of. Each value maps to one columns-subset of one of the
/// eight workflow tables; the package generator and installer walk it to know how to read and
/// write each group. <see cref="Tables"/> alone is non-uniquely keyed (Tag is the only column
/// with a unique value) — matching installs by the bundle's chosen primary-key set, not by Id.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<WorkflowBundleRowKind>))]
public enum WorkflowBundleRowKind
{
    /// <summary>
    /// Serialised by name through JsonStringEnumConverter, so renaming a member breaks existing
    /// packages, while the numbers matter only where a value is stored as an integer. Tables is the
    /// one kind matched by the bundle's chosen key rather than by Id.
    /// </summary>
    EntityType = 0,
    EntityScreen = 1,
    Tables = 2,
    Numerator = 3,
    TicketType = 4,
    Department = 5,
    StatusGroup = 6,
    Rule = 7,
}
