namespace Alnerio.Application.Common.Deferred;

/// <summary>
/// Mutable holder carrying the producing action's event id to the dispatcher that runs a
/// deferred item.
/// </summary>
public sealed class DeferredDispatchContext
{
    /// <summary>The producing action's event id; null outside a deferred item.</summary>
    public Guid? EventId { get; set; }
}
