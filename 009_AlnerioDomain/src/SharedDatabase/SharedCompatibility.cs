namespace Alnerio.Domain.SharedDatabase;

/// <summary>
/// The verdict of comparing the app version to the minimum required app and
/// server versions of the shared database.
/// </summary>
public enum SharedCompatibility
{
    /// <summary>
    /// The only verdict that allows the app to proceed.
    /// </summary>
    Compatible = 0,

    /// <summary>
    /// The shared database lacks the required schema; distinct from
    /// <see cref="ServerUpgradeRequired"/>.
    /// </summary>
    MigrationRequired = 1,

    /// <summary>
    /// The server version is too old for the shared database; this is distinct from a missing
    /// schema.
    /// </summary>
    ServerUpgradeRequired = 2,
}
