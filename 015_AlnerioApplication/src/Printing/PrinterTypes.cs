namespace Alnerio.Application.Printing;

/// <summary>The roles a printer plays in service, as string values
/// the FluentValidation <c>Must(...)</c> rules can compare against.</summary>
public static class PrinterTypes
{
    public const string Receipt = "Receipt";
    public const string Kitchen = "Kitchen";
    public const string Label = "Label";

    /// <summary>
    /// Validation accepts only these exact strings; the comparison is the validator's.
    /// </summary>
    public static readonly string[] All = [Receipt, Kitchen, Label];
}

/// <summary>Supported thermal paper widths (mm).</summary>
public static class PrinterPaperWidths
{
    /// <summary>
    /// Widths outside this list are not offered.
    /// </summary>
    public static readonly int[] All = [58, 72, 80];
}
