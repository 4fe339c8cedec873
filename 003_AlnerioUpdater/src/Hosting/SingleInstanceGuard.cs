using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Alnerio.Updater.Hosting;

/// <summary>
/// The machine-wide single-instance lock: a named mutex held for the updater's lifetime. On
/// Windows the mutex is created with an ACL for SYSTEM and Administrators only, and one that
/// exists under another owner is reported as squatted rather than as a running updater.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private Mutex? _mutex;

    private SingleInstanceGuard(Mutex? mutex, SingleInstanceStatus status)
    {
        _mutex = mutex;
        Status = status;
    }

    public SingleInstanceStatus Status { get; }

    /// <summary>True when another updater instance holds the lock and this one must exit.</summary>
    public bool ShouldExit => Status == SingleInstanceStatus.HeldByAnotherInstance;

    public static SingleInstanceGuard TryAcquire(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Mutex mutex;
        try
        {
            mutex = OperatingSystem.IsWindows() ? CreateRestricted(name) : new Mutex(initiallyOwned: false, name);
        }
        catch (UnauthorizedAccessException)
        {
            // The name exists with an ACL this account cannot open: not one this updater created.
            return new SingleInstanceGuard(null, OperatingSystem.IsWindows() ? SingleInstanceStatus.Squatted : SingleInstanceStatus.HeldByAnotherInstance);
        }

        bool acquired;
        try { acquired = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { acquired = true; } // a previous updater died holding it

        if (acquired)
            return new SingleInstanceGuard(mutex, SingleInstanceStatus.Acquired);

        var status = OperatingSystem.IsWindows() && !OwnedBySystemOrAdministrators(mutex)
            ? SingleInstanceStatus.Squatted
            : SingleInstanceStatus.HeldByAnotherInstance;
        mutex.Dispose();
        return new SingleInstanceGuard(null, status);
    }

    public void Dispose()
    {
        if (_mutex is null)
            return;
        try { _mutex.ReleaseMutex(); }
        catch (ApplicationException) { } // not owned by this thread any more
        _mutex.Dispose();
        _mutex = null;
    }

    [SupportedOSPlatform("windows")]
    private static Mutex CreateRestricted(string name)
    {
        var security = new MutexSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(sid, null), MutexRights.FullControl, AccessControlType.Allow));
        }
        return MutexAcl.Create(initiallyOwned: false, name, out _, security);
    }

    [SupportedOSPlatform("windows")]
    private static bool OwnedBySystemOrAdministrators(Mutex mutex)
    {
        try
        {
            var owner = mutex.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            return owner is not null
                && (owner.IsWellKnown(WellKnownSidType.LocalSystemSid) || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IdentityNotMappedException)
        {
            return false;
        }
    }
}
