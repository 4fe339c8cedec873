namespace Alnerio.Domain.Common.Entities;

/// <summary>
/// The lifecycle of a deferred event.
/// </summary>
public static class DeferredEventStatuses
{
    /// <summary>
    /// Stored as text; renaming a value orphans existing rows.
    /// </summary>
    public const string Pending = "Pending";
    public const string Done = "Done";
    public const string Failed = "Failed";
}
