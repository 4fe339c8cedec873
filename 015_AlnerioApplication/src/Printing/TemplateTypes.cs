namespace Alnerio.Application.Printing;

/// <summary>What a report template renders, as string values.</summary>
public static class TemplateTypes
{
    public const string Receipt = "Receipt";
    public const string KitchenTicket = "KitchenTicket";
    public const string Label = "Label";

    /// <summary>
    /// KitchenTicket differs from the printer type Kitchen, so the two lists cannot be used
    /// interchangeably.
    /// </summary>
    public static readonly string[] All = [Receipt, KitchenTicket, Label];
}

/// <summary>Identity rules for reporting templates the product owns rather than the tenant.</summary>
public static class InternalTemplates
{
    /// <summary>
    /// The reserved name of the hidden template behind Test Print. A name is reserved
    /// when it matches this one after trimming, ignoring case.
    /// </summary>
    public const string TestPrintTemplateName = "__test_print__";

    /// <summary>
    /// Null is never reserved; " __TEST_PRINT__ " is, because of trimming and case folding.
    /// </summary>
    public static bool IsReserved(string? name)
        => name is not null && string.Equals(name.Trim(), TestPrintTemplateName, StringComparison.OrdinalIgnoreCase);
}
