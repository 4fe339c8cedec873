/*
 * Decides what a caller must prove to change the database this install uses, then enforces it. The
 * settings permission always suffices. A setup-code check can stand in for it only when no owner
 * exists or the install is in maintenance.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Security;

namespace Alnerio.Api.Desktop;

public enum DatabaseWriteRequirement
{
    /// <summary>The configured owner exists → only the settings permission will do.</summary>
    SettingsManage,

    /// <summary>First setup or maintenance → the settings permission or a setup code (presence).</summary>
    SettingsManageOrPresence
}

public static class DesktopDatabaseWriteGate
{
    /// <summary>
    /// For example, ownerExists=true with inMaintenance=true still allows presence, because
    /// maintenance must stay recoverable.
    /// </summary>
    public static DatabaseWriteRequirement Requirement(bool ownerExists, bool inMaintenance)
        => !ownerExists || inMaintenance
            ? DatabaseWriteRequirement.SettingsManageOrPresence
            : DatabaseWriteRequirement.SettingsManage;

    public static void Enforce(DatabaseWriteRequirement requirement, bool hasSettingsManage,
        Func<SetupCodeCheck> presence)
    {
        if (hasSettingsManage)
        {
            return;
        }

        if (requirement == DatabaseWriteRequirement.SettingsManage)
        {
            throw new ForbiddenException("Permission 'settings:manage' is required to change the database this install uses.");
        }

        // Presence is a callback, so the setup-code check runs only when the permission is missing
        // and the requirement allows it. Mismatch and any unknown result throw the invalid-code
        // error.
        switch (presence())
        {
            case SetupCodeCheck.Match:
                return;
            case SetupCodeCheck.Missing:
                throw SetupCodeRequiredException.Required();
            case SetupCodeCheck.Mismatch:
            default:
                throw SetupCodeRequiredException.Invalid();
        }
    }
}
