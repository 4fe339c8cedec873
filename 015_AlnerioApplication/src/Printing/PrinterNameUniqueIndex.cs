namespace Alnerio.Application.Printing;

/// <summary>
/// The tenant-scoped printer names index the printer-management commands collide on by name.
/// Checking order names it because the name is the offending column even when a concurrent
/// identically keyed write is what beat this one.
/// </summary>
public static class PrinterNameUniqueIndex
{
    /// <summary>
    /// This must match the index name in the schema exactly. A collision detector that compares
    /// against a stale name would treat a real name clash as an unknown failure.
    /// </summary>
    public const string Name = "IX_printers_TenantId_BranchId_Name";
}
