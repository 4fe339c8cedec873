namespace Alnerio.Application.Printing;

/// <summary>
/// Boot-time handling of the per-tenant sample printers the tenant seeder
/// created (<c>default-receipt</c>, <c>kitchen-printer</c>).
/// </summary>
public static class SeededSamplePrinterUpgrader
{
    /// <summary>
    /// Audit action name recorded when sample printers are retired at boot.
    /// </summary>
    public const string AuditAction = "SeededSamplePrintersRetired";
}
