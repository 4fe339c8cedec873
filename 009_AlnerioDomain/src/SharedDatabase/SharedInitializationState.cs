namespace Alnerio.Domain.SharedDatabase;

/// <summary>
/// The initialization state of the shared database.
/// </summary>
public enum SharedInitializationState
{
    /// <summary>
    /// Persisted numbers; existing values must not change.
    /// </summary>
    Uninitialized = 0,

    Initializing = 1,
    Ready = 2,
    Failed = 3,
    Corrupt = 4,
}
