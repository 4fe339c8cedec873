namespace Alnerio.Infrastructure.SharedPostgres;

/// <summary>
/// What the operator is trying to do when setting up against a shared database.
/// </summary>
public enum SharedSetupIntent
{
    /// <summary>Begin a new installation.</summary>
    NewInstallation,

    /// <summary>
    /// Connect this copy to an existing installation.
    /// </summary>
    JoinExisting,
}
