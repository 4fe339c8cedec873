namespace Alnerio.Domain.POS;

/// <summary>
/// The two customizations of a base recipe line.
/// </summary>
public enum RecipeCustomizationAction
{
    /// <summary>
    /// Persisted numbers; existing values must not change.
    /// </summary>
    Remove = 0,
    Substitute = 1,
}
