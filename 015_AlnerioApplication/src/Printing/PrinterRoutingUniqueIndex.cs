namespace Alnerio.Application.Printing;

/// <summary>
/// The filtered unique index over the routing identity triple: an unqualified mapping and a
/// rule per (printer, category, document) inside one tenant. SQL Server answers a violation
/// with 2601, not the 51 trigger kind the failure detector reads off raise-error tip messages,
/// so a command detects its concurrent-winner collision by checking own-write over this index
/// name.
/// </summary>
public static class PrinterRoutingUniqueIndex
{
    /// <summary>
    /// This must equal the migration's index name exactly. SQL Server reports the violation as
    /// 2601, so the name is the only thing that identifies the routing triple.
    /// </summary>
    public const string Name = "IX_printer_routings_TenantId_PrinterId_CategoryId";
}
