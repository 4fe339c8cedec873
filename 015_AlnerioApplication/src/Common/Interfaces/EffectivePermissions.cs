namespace Alnerio.Application.Common.Interfaces;

/// <summary>
/// Claims payload minted at auth time from the caller's role.
/// </summary>
public sealed record EffectivePermissions(
    IReadOnlyList<string> Permissions,
    Guid? RoleId,
    string RoleName,
    string? StartupScreen = null,
    bool Deactivated = false);
