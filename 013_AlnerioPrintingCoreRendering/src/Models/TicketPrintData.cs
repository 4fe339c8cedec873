/*
 * These classes give the JSON payload of a print job a typed shape: one ticket with header text,
 * document flags, totals and lists of lines, payments, calculations, entity links, tags and an
 * optional issuance block. Three properties take a different JSON key through JsonPropertyName:
 * items, entities and methodName. TicketRef and ShownCalculations are computed from other members
 * and marked JsonIgnore, so they are neither read from nor written to the payload.
 */
using System.Text.Json.Serialization;

namespace Alnerio.Printing.Core.Models;

/// <summary>
/// The data a receipt or kitchen ticket is printed from: the JSON payload a print job carries
/// (camelCase, read case-insensitively).
/// </summary>
public class TicketPrintData
{
    /// <summary>
    /// TicketRef falls back to this number when DisplayNumber is null, empty or whitespace. For
    /// example, DisplayNumber " " with TicketNumber 42 gives "42", formatted with the invariant
    /// culture.
    /// </summary>
    public int TicketNumber { get; set; }
    public Guid? TicketId { get; set; }
    public string? DisplayNumber { get; set; }
    public string? State { get; set; }
    public string? CreatedAt { get; set; }

    /// <summary>The number printed for the ticket: its display number, else its ticket number.</summary>
    [JsonIgnore]
    public string TicketRef => !string.IsNullOrWhiteSpace(DisplayNumber)
        ? DisplayNumber
        : TicketNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public string? BusinessName { get; set; }
    public string? BranchName { get; set; }
    public string? BranchAddress { get; set; }
    public string? BranchPhone { get; set; }
    public string? TaxId { get; set; }
    public string? CashierName { get; set; }
    public string? ReceiptFooter { get; set; }
    public string? LogoUrl { get; set; }
    public string? DepartmentNameAr { get; set; }
    public string? DepartmentNameEn { get; set; }
    public string? CustomerName { get; set; }
    public string? DeliveryAddress { get; set; }

    /// <summary>
    /// These flags default to false when the payload leaves them out, so an absent key reads as an
    /// ordinary original receipt.
    /// </summary>
    public bool IsCopy { get; set; }
    public bool IsPreBill { get; set; }
    public bool IsVoided { get; set; }
    public bool IsKitchen { get; set; }
    public bool IsOrderSlip { get; set; }
    public bool HideTotals { get; set; }

    /// <summary>Set by the renderer: the balance-due row prints with the totals (no payments block).</summary>
    public bool BalanceRowInTotals { get; set; }

    /// <summary>
    /// Amounts are decimals so JSON numbers keep their exact digits. Currency defaults to an empty
    /// string, not null, when it is missing.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal TotalTax { get; set; }
    public decimal TotalDiscount { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal TotalPaid { get; set; }
    public decimal ChangeAmount { get; set; }
    public decimal RemainingBalance { get; set; }
    public string Currency { get; set; } = "";

    /// <summary>
    /// The wire name stays "items" whatever this property is called. The empty default gives a
    /// payload that omits the key an empty list rather than null.
    /// </summary>
    [JsonPropertyName("items")]
    public List<TicketItemData> OrderLines { get; set; } = [];

    public List<TicketPaymentData> Payments { get; set; } = [];

    /// <summary>
    /// Entries with an Amount of exactly zero stay here but are dropped by ShownCalculations. For
    /// example, a zero service charge is kept in this list and left out of that one.
    /// </summary>
    public List<TicketCalculationData> Calculations { get; set; } = [];

    /// <summary>The calculations a receipt prints between subtotal and grand total: those with an amount.</summary>
    [JsonIgnore]
    public IEnumerable<TicketCalculationData> ShownCalculations => Calculations.Where(c => c.Amount != 0);

    /// <summary>
    /// Read from the "entities" key.
    /// </summary>
    [JsonPropertyName("entities")]
    public List<TicketEntityLinkData> EntityLinks { get; set; } = [];

    public List<TicketTagData> Tags { get; set; } = [];

    /// <summary>
    /// Null when the payload carries no issuance block.
    /// </summary>
    public TicketIssuanceData? Issuance { get; set; }
}

/// <summary>
/// One ordered line. The Arabic name defaults to empty, while the English name may be null.
/// Quantity is a decimal so measured units such as 0.25 can be carried.
/// </summary>
public class TicketItemData
{
    public string ProductNameAr { get; set; } = "";
    public string? ProductNameEn { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Quantity { get; set; }
    public string? UnitCode { get; set; }
    public decimal ModifierTotal { get; set; }
    public decimal TotalPrice { get; set; }
    public decimal LineDiscount { get; set; }
    public string? Notes { get; set; }
    public int? TimedMinutes { get; set; }
    public bool IsVoided { get; set; }
    public List<TicketItemBatchData> Batches { get; set; } = [];
    public List<TicketRecipeCustomizationData> RecipeCustomizations { get; set; } = [];
    public List<TicketModifierData> Modifiers { get; set; } = [];
}

/// <summary>One lot a line was taken from.</summary>
public class TicketItemBatchData
{
    public string BatchNumber { get; set; } = "";
    public DateTime? ExpiryDate { get; set; }
}

/// <summary>What was done to a recipe ingredient; the numbers are the domain's.</summary>
public enum RecipeCustomizationAction
{
    /// <summary>
    /// Explicit values keep each member's number fixed even if the members are reordered.
    /// </summary>
    Removed = 0,
    Substituted = 1,
}

public class TicketRecipeCustomizationData
{
    public string OriginalNameAr { get; set; } = "";
    public string? OriginalNameEn { get; set; }
    public RecipeCustomizationAction Action { get; set; }
    public string? SubstituteNameAr { get; set; }
    public string? SubstituteNameEn { get; set; }
    /// <summary>
    /// The price change this customization adds to the line, zero when none.
    /// </summary>
    public decimal PriceAdjustment { get; set; }
}

public class TicketModifierData
{
    public string NameAr { get; set; } = "";
    public string? NameEn { get; set; }
    public decimal PriceAdjustment { get; set; }
}

public class TicketPaymentData
{
    /// <summary>
    /// Read from the "methodName" key.
    /// </summary>
    [JsonPropertyName("methodName")]
    public string? PaymentMethodName { get; set; }
    public decimal Amount { get; set; }
    public decimal ChangeAmount { get; set; }
    /// <summary>
    /// PaymentType defaults to an empty string when absent.
    /// </summary>
    public string PaymentType { get; set; } = "";
    public string? PaidAt { get; set; }
}

public class TicketCalculationData
{
    public string NameAr { get; set; } = "";
    public string? NameEn { get; set; }
    public decimal Amount { get; set; }
    public bool IsTax { get; set; }
    public int SortOrder { get; set; }
}

public class TicketEntityLinkData
{
    public string EntityTypeName { get; set; } = "";
    public string EntityName { get; set; } = "";
}

public class TicketTagData
{
    public string Name { get; set; } = "";
    public string? Value { get; set; }
}

/// <summary>
/// The issuance block a receipt payload carries as <c>issuance</c> (the application's
/// IssuanceBlock): which kind of document this piece is and what it refers to.
/// </summary>
public class TicketIssuanceData
{
    public string Kind { get; set; } = "";
    public int Revision { get; set; }
    /// <summary>
    /// IssuedAt is not nullable, so a missing value leaves DateTime.MinValue rather than null.
    /// </summary>
    public DateTime IssuedAt { get; set; }
    public string? TimeZone { get; set; }
    public string? Fingerprint { get; set; }
    /// <summary>
    /// FingerprintVersion stays 0 when the payload omits it.
    /// </summary>
    public int FingerprintVersion { get; set; }
    public DateTime? ReplacesIssuedAt { get; set; }
    public DateTime? CopyOfIssuedAt { get; set; }
    public string? CopyOfKind { get; set; }
    public bool Reconstructed { get; set; }
    public string? SplitFromNumber { get; set; }
    public string? ReturnNumber { get; set; }
    public DateTime? ReturnedAt { get; set; }
    public decimal? RefundAmount { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? Reason { get; set; }
}
