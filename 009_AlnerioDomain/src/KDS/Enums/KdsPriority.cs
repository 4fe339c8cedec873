namespace Alnerio.Domain.KDS.Enums;

/// <summary>
/// Whether a KDS ticket jumps the normal queue.
/// </summary>
public enum KdsPriority
{
    /// <summary>
    /// Persisted numbers; existing values must not change.
    /// </summary>
    Normal = 0,
    Rush = 1,
}
