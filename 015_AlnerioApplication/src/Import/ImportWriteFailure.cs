namespace Alnerio.Application.Import;

/// <summary>
/// What classifying a database write failure resolved to. Carried across the boundary rather
/// than decided in the application layer, so the view of the target's constraint vocabulary
/// stays with the layer that owns the target.
/// </summary>
public enum ImportWriteFailure
{
    /// <summary>
    /// Not a uniqueness failure; a programming error, which propagates rather than being
    /// reclassified.
    /// </summary>
    None,

    /// <summary>
    /// A collision by a concurrent operation or path, often expected in normal operation,
    /// never by the import's own cooperative race.
    /// </summary>
    LostRace,

    /// <summary>
    /// Everything else on the same constraint — a corrupted backup's duplicates are the
    /// likely cause. The worker refuses for those, naming the constraint.
    /// </summary>
    Refused,
}
