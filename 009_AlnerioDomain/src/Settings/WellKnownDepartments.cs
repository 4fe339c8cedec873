namespace Alnerio.Domain.Settings;

/// <summary>
/// Versioned bootstrap contract for installation-owned departments.
/// Migration code must use a CONSTANT version and key string
/// (frozen: v1). Never switch to a current version constant,
/// DateTime.Now, Guid.NewGuid, row identity, or a reflection-derived key
/// in a migration.
/// </summary>
public static class WellKnownDepartments
{
    /// <summary>Version of the installation department bootstrap keys.</summary>
    public const string Version = "v1";

    /// <summary>The bootstrap key: {Version}:type:{ticketTypeId:D}.</summary>
    public static string BootstrapKeyFor(Guid ticketTypeId) => $"{Version}:type:{ticketTypeId:D}";
}
