namespace Alnerio.Domain.Settings;

/// <summary>
/// How strongly a module declares a capability it needs.
/// </summary>
public enum RequirementSeverity
{
    /// <summary>
    /// Persisted numbers; existing values must not change.
    /// </summary>
    Required = 0,
    Recommended = 1,
}
