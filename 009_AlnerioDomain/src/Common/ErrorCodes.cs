namespace Alnerio.Domain.Common;

/// <summary>
/// Stable machine-readable codes carried by <see cref="DomainException.Code"/>.
/// </summary>
public static class ErrorCodes
{
    public const string InvalidQuantity = "INVALID_QUANTITY";
    public const string QuantityMustBeWhole = "QUANTITY_MUST_BE_WHOLE";
    public const string QuantityTooPrecise = "QUANTITY_TOO_PRECISE";

    public const string PrintDocumentTargetInvalid = "PRINT_DOCUMENT_TARGET_INVALID";
    public const string PrintDocumentDuplicateTarget = "PRINT_DOCUMENT_DUPLICATE_TARGET";
    public const string PrintDocumentModeInvalid = "PRINT_DOCUMENT_MODE_INVALID";
    public const string PrinterDrawerPolicyInvalid = "PRINTER_DRAWER_POLICY_INVALID";

    public const string IMPORT_TOO_MANY_ROWS = "IMPORT_TOO_MANY_ROWS";
    public const string IMPORT_NAME_AR_REQUIRED = "IMPORT_NAME_AR_REQUIRED";
    public const string IMPORT_ITEM_TYPE_INVALID = "IMPORT_ITEM_TYPE_INVALID";
    public const string IMPORT_TRACKING_MODE_INVALID = "IMPORT_TRACKING_MODE_INVALID";
    public const string IMPORT_COSTING_METHOD_INVALID = "IMPORT_COSTING_METHOD_INVALID";
    public const string IMPORT_UOM_NOT_FOUND = "IMPORT_UOM_NOT_FOUND";
    public const string IMPORT_SKU_EXISTS = "IMPORT_SKU_EXISTS";
    public const string IMPORT_SKU_DUPLICATE_IN_FILE = "IMPORT_SKU_DUPLICATE_IN_FILE";
}
