using Alnerio.Domain.Printing.Entities;

namespace Alnerio.Application.Printing;

/// <summary>
/// The two sample printers the tenant seeder created. One definition shared by
/// issue detection (<see cref="PrinterUsability"/>) and the boot upgrader
/// (<see cref="SeededSamplePrinterUpgrader"/>) so the sample's shape can never
/// drift apart between "is it broken" and "is it safe to retire".
/// </summary>
public static class SeededSamplePrinters
{
    /// <summary>
    /// These names must match what the seeder writes; detection and retirement both key on them.
    /// </summary>
    public const string ReceiptName = "default-receipt";
    public const string KitchenName = "kitchen-printer";

    /// <summary>
    /// Looks exactly like a seeded sample: seeder name, empty target (never
    /// pointed at anything real), and unscoped or server-hosted — the same
    /// nomination the seeder writes when it runs on the cloud host.
    /// </summary>
    public static bool IsSampleShape(Printer p) =>
        (p.Name == ReceiptName || p.Name == KitchenName)
        && string.IsNullOrWhiteSpace(p.ConnectionTarget)
        && Alnerio.Devices.Abstractions.DeviceHostIds.ForPrinter(p.ScopedToServer ? null : p.HostId) == "server";

    /// <summary>A sample the user never touched: active, with the seeder's
    /// exact display values. Edit → <c>ModifiedAt</c> set → no longer pristine.</summary>
    public static bool IsUntouchedSample(Printer p) => p.IsActive && HasSeededSignature(p);

    /// <summary>
    /// The full seeder signature: <see cref="IsSampleShape"/> PLUS the exact
    /// display values the seeder wrote (and <c>ModifiedAt</c> null — the
    /// seeder never sets it). Anything with edited display fields fails here.
    /// </summary>
    public static bool HasSeededSignature(Printer p)
    {
        // Shape first, so any row with a real target or a non-server host is rejected before
        // display values are compared.
        if (!IsSampleShape(p)) return false;
        // The seeder never sets ModifiedAt, so any edit, even one back to the original values,
        // disqualifies the row.
        if (p.ModifiedAt is not null) return false;   // any edit → not the seeder's row
        // Any name that is not the receipt name is checked against the kitchen values, which is
        // sound only because the shape check already limited the name to these two.
        return p.Name == ReceiptName
            ? p.PrinterType == "Receipt" && p.DisplayNameAr == "طابعة الإيصالات" && p.DisplayNameEn == "Receipt Printer"
            : p.PrinterType == "Kitchen" && p.DisplayNameAr == "طابعة المطبخ"   && p.DisplayNameEn == "Kitchen Printer";
    }
}
