using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;

namespace Alnerio.Application.Identity.Services;

/// <summary>
/// Validates the application startup screen an administrator may assign a member of a company.
/// The assigned screen must exist and the member must be authorized for it under the given
/// effective permissions, so a forged value cannot route a member to a screen they cannot use.
/// </summary>
public static class StartupScreenAssignment
{
    /// <summary>
    /// Normalizes <paramref name="requested"/> to its canonical key, returning <c>null</c> for the
    /// absent (default) screen. Throws when the key is unknown or the member lacks the
    /// permissions to use the screen.
    /// </summary>
    public static string? Normalize(string? requested, IReadOnlyCollection<string> effectivePermissions)
    {
        // Null, empty and whitespace-only values all mean the default screen, so they are stored
        // as null rather than rejected.
        if (string.IsNullOrWhiteSpace(requested)) return null;

        var definition = StartupScreen.Find(requested)
            ?? throw new DomainException("UNKNOWN_STARTUP_SCREEN", $"Unknown startup screen: '{requested}'.");

        // Authorization is checked against the canonical key, not the raw request, so differently
        // written forms of the same screen are judged alike.
        if (!StartupScreen.IsAuthorized(definition.Key, effectivePermissions))
            throw new DomainException(
                "STARTUP_SCREEN_NOT_AUTHORIZED",
                $"This user does not have permission to open the '{definition.Key}' screen, so it cannot be their startup screen.");

        // The canonical key is returned so the stored value never keeps the caller's spelling.
        return definition.Key;
    }
}
