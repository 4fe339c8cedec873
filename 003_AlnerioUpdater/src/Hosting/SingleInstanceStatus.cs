namespace Alnerio.Updater.Hosting;

/// <summary>The result of trying to become the single running updater instance.</summary>
public enum SingleInstanceStatus
{
    /// <summary>This instance holds the install-wide lock.</summary>
    Acquired,

    /// <summary>Another instance holds the lock.</summary>
    HeldByAnotherInstance,

    /// <summary>The lock is squatted.</summary>
    Squatted
}
