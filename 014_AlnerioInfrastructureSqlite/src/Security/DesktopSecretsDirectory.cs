using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Sqlite.Security;

/// <summary>
/// Where the desktop service keeps its provisioning secrets, and the rules for keeping them safe.
/// </summary>
/// <remarks>
/// <para>
/// The directory lives inside the data root, but the secret files do NOT inherit that ACL.
/// <see cref="Ensure"/> gives the directory its own, far more restrictive, one: SYSTEM, Administrators and
/// exactly the account the service runs under; every other entry is stripped (ACL protection on, inheritance
/// broken), so a file dropped here later is not visible to an ordinary Users membership.
/// </para>
/// <para>
/// That distinction is the whole point of a rotating setup code: a code parked under the data-root ACL would
/// be no secret at all. Putting it one hop deeper, behind a directory whose ACL is not the data-root ACL, is
/// what makes the code something a standard-membership Users account still cannot read.
/// </para>
/// </remarks>
public static class DesktopSecretsDirectory
{
    public const string DirectoryName = "secrets";

    public static string PathFor(string dataRoot) => Path.Combine(dataRoot, DirectoryName);

    /// <summary>
    /// Creates the directory and applies the restrictive ACL, or — if it already exists — verifies the ACL and
    /// warns when it is broader than it should be. When the ACL cannot be applied we log and carry on rather
    /// than stop the service from starting, because a missing ACL is a hardening problem, not a crash.
    /// </summary>
    public static string Ensure(string dataRoot, ILogger logger)
    {
        var dir = PathFor(dataRoot);

        // Off Windows no ACL is applied at all; the directory only gets whatever permissions the
        // process umask gives it.
        if (!OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(dir);
            return dir;
        }

        if (!Directory.Exists(dir))
        {
            try
            {
                // Create the parent first (an upgrade will have one), then the directory with its ACL in one step.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dir))!);
                // Passing the security object to Create sets the ACL as the directory is made, so
                // there is no moment when it exists with the inherited data-root ACL.
                new DirectoryInfo(dir).Create(BuildAcl(CurrentProcessSid()));
                logger.LogInformation("Created the secrets directory with a restricted ACL at {Dir}", dir);
                return dir;
            }
            catch (Exception ex) when (Directory.Exists(dir))
            {
                // Lost a race to another instance starting — fine.
                logger.LogDebug(ex, "Secrets directory appeared concurrently at {Dir}", dir);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not create the secrets directory with a restricted ACL at {Dir}", dir);
                // This fallback leaves the directory with the ACL inherited from the data root,
                // which is the case VerifyExisting would warn about on the next start.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // An existing directory is only checked, never re-secured, so a broad ACL persists until
        // someone fixes it by hand.
        VerifyExisting(dir, logger);
        return dir;
    }

    /// <summary>Warns (no-throw) if an existing directory grants directly to the broad groups.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void VerifyExisting(string dir, ILogger logger)
    {
        try
        {
            var acl = new DirectoryInfo(dir).GetAccessControl();
            if (HasBroadAccess(acl))
            {
                logger.LogWarning(
                    "The secrets directory {Dir} grants access to Users, Authenticated Users or Everyone; " +
                    "restrict it to SYSTEM, Administrators and the service account", dir);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not read the secrets directory ACL at {Dir}", dir);
        }
    }

    /// <summary>
    /// True when the ACL has an explicit Allow entry for one of the broad groups. This is a heuristic — it does
    /// not expand group membership — but it catches the realistic mistake of inheriting from the data root.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool HasBroadAccess(DirectorySecurity acl)
    {
        var broad = new SecurityIdentifier[]
        {
            new(WellKnownSidType.BuiltinUsersSid, null),
            new(WellKnownSidType.AuthenticatedUserSid, null),
            new(WellKnownSidType.WorldSid, null),
        };

        // Both explicit and inherited rules are read, so a broad grant still flowing down from the
        // data root is reported too.
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Deny entries are skipped; an Allow for Users is reported even if a Deny elsewhere
            // would cancel it.
            if (rule.AccessControlType != AccessControlType.Allow) continue;
            // Only the exact SIDs match; a group that contains Users, or a named user, is not
            // detected.
            if (rule.IdentityReference is SecurityIdentifier sid && broad.Contains(sid)) return true;
        }
        return false;
    }

    /// <summary>
    /// Builds the ACL the directory is created with: SYSTEM and Administrators full control,
    /// and — when there is one — the service's own account. Nothing else. Protected, so the data-root ACL above
    /// it cannot bleed in.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static DirectorySecurity BuildAcl(SecurityIdentifier? processSid)
    {
        var dacl = new DirectorySecurity();

        // SetAccessRuleProtection(true, false): stop inheriting, and do not convert what we already have.
        dacl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

        // ContainerInherit | ObjectInherit with no propagation limit makes every file and
        // subfolder created later carry these same entries.
        var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

        dacl.AddAccessRule(new FileSystemAccessRule(localSystem, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        dacl.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));

        // The service runs under a named account (or LOCAL SYSTEM, already covered) — give it the rights it
        // needs to keep the setup code rotated, and nothing broader.
        if (processSid is not null
            && processSid != localSystem
            && processSid != administrators)
        {
            // Modify rather than FullControl: the account can write, rename and delete the code
            // file but cannot change the ACL or take ownership.
            dacl.AddAccessRule(new FileSystemAccessRule(
                processSid, FileSystemRights.Modify, inherit, PropagationFlags.None, AccessControlType.Allow));
        }

        return dacl;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static SecurityIdentifier? CurrentProcessSid()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // User can be null (for example under an anonymous token), in which case BuildAcl adds
        // only SYSTEM and Administrators.
        return identity.User;
    }

    /// <summary>
    /// Writes <paramref name="content"/> to <paramref name="path"/> only if the file does not already exist,
    /// returning whether this call did the writing. The rename is the atomic step: two services starting at
    /// once cannot both believe they created the file, and neither can ever read a half-written one.
    /// </summary>
    public static bool TryCreateAtomically(string path, string content)
    {
        // The temp file sits in the same directory as the target so the Move is a same-volume
        // rename, and it inherits the directory's restricted ACL; the leading dot and GUID keep
        // concurrent writers from colliding.
        var temp = Path.Combine(Path.GetDirectoryName(path)!, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        File.WriteAllText(temp, content, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        try
        {
            // overwrite:false → ERROR_FILE_EXISTS if another instance got there first.
            File.Move(temp, path, overwrite: false);
            // On success the temp name no longer exists, so the finally block deletes nothing.
            return true;
        }
        catch (IOException) when (File.Exists(path))
        {
            // Any IOException where the target is absent still propagates, so a full disk or
            // denied access is not reported as losing the race.
            return false;
        }
        finally
        {
            // Runs after a lost race or a failure, removing the orphaned staging file; failures
            // here are swallowed so they cannot mask the real result.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { /* best effort */ }
        }
    }

    /// <summary>Replaces <paramref name="path"/> atomically, staging the new content first.</summary>
    public static void ReplaceAtomically(string path, string content)
    {
        var temp = Path.Combine(Path.GetDirectoryName(path)!, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        File.WriteAllText(temp, content, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        try
        {
            // A reader at the old path sees either the old content or the new, never a partial
            // write.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { /* best effort */ }
        }
    }

    /// <summary>Random base64, for tokens and keys.</summary>
    internal static string RandomBase64(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes));
}
