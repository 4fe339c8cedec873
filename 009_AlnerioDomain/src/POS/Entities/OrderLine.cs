using Alnerio.Domain.Catalog;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.POS.Entities;

/// <summary>
/// One ticket line. TotalPrice is kept in step with FullPrice by every price or quantity mutator,
/// and a discount only lowers it.
/// </summary>
public class OrderLine : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid TicketId { get; private set; }
    public Guid ProductId { get; private set; }
    public string ProductNameAr { get; private set; } = string.Empty;
    public string ProductNameEn { get; private set; } = string.Empty;
    public decimal UnitPrice { get; private set; }
    public string Currency { get; private set; } = "EGP";
    public decimal Quantity { get; private set; }
    public string UnitCode { get; private set; } = "EA";
    public decimal ModifierTotal { get; private set; }
    public decimal TotalPrice { get; private set; }
    public string State { get; private set; } = "New";
    public string? SerialNumber { get; private set; }
    public string? BatchNumber { get; private set; }
    public DateTime? BatchExpiryDate { get; private set; }
    public decimal? UnitCost { get; private set; }

    /// <summary>
    /// The moment this line was sent to the kitchen. Null = not sent yet.
    /// </summary>
    public DateTime? SentAt { get; private set; }

    /// <summary>A free-text line annotation — "no onions", "on the side".</summary>
    public string? Notes { get; private set; }

    /// <summary>
    /// Blank or whitespace-only notes clear the field to null; anything else is trimmed. Refused on
    /// a timed line.
    /// </summary>
    public void SetNotes(string? notes)
    {
        EnsureNotTimed();
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
    }

    // Reference to the timer a timed menu item spawns. Null for every other line. The generic quantity and
    // notes mutators refuse to touch a timed line.
    public Guid? TimerId { get; private set; }
    public int? TimedMinutes { get; private set; }

    /// <summary>A timed line is fixed by its session — not edited or quantity-merged.</summary>
    public bool IsTimed => TimerId.HasValue;

    /// <summary>
    /// Which menu price table this line was charged from. Null = the Menu price.
    /// </summary>
    public Guid? PriceListId { get; private set; }

    // Daily counted items: DailyDrawn = the quantity this line drew (null → not a counted line), and
    // DrawnUnitFactor the factor the drawing was recorded with.
    public decimal? DailyDrawn { get; private set; }
    public decimal? DrawnUnitFactor { get; private set; }

    /// <summary>
    /// Zero or a negative factor throws, so the factor can be used as a divisor or multiplier
    /// without a sign check.
    /// </summary>
    public void RecordDrawnUnitFactor(decimal factor)
    {
        if (factor <= 0) throw new ArgumentOutOfRangeException(nameof(factor), "A drawn unit factor is positive.");
        DrawnUnitFactor = factor;
    }
    public bool IsDailyCounted => DailyDrawn.HasValue;

    /// <summary>
    /// Null turns the line back into an uncounted one; zero still counts it as a counted line that
    /// drew nothing.
    /// </summary>
    public void SetDailyDrawn(decimal? held)
    {
        if (held.HasValue && held.Value < 0)
            throw new DomainException("DAILY_AVAILABILITY_INVALID", "A line cannot hold a negative quantity.")
            {
                Details = new[] { "negative" }
            };
        DailyDrawn = held;
    }

    // Copies of the modifiers applied to this line.
    private readonly List<OrderLineModifier> _modifiers = [];
    public IReadOnlyList<OrderLineModifier> Modifiers => _modifiers.AsReadOnly();

    // Copies of the recipe customizations applied to this line — "hold the onion", "swap lettuce for mint".
    // Kept separately from the modifiers above so the action is not decoded out of a name string.
    private readonly List<OrderLineRecipeCustomization> _recipeCustomizations = [];
    public IReadOnlyList<OrderLineRecipeCustomization> RecipeCustomizations => _recipeCustomizations.AsReadOnly();
    public decimal CustomizationTotal { get; private set; }

    // Needed by EF Core
    private OrderLine() { }

    /// <summary>
    /// Quantity is checked against the unit's allowed decimals before anything is assigned, so a
    /// rejected line leaves no half-built state.
    /// </summary>
    internal OrderLine(Guid tenantId, Guid ticketId, Guid productId, string productNameAr, string productNameEn,
        decimal unitPrice, string currency, decimal quantity, decimal modifierTotal,
        string unitCode = "EA", Guid? priceListId = null)
    {
        QuantityRules.Validate(quantity, unitCode, SaleUnits.MaxDecimalsOf(unitCode));
        TenantId = tenantId;
        TicketId = ticketId;
        ProductId = productId;
        ProductNameAr = productNameAr;
        ProductNameEn = productNameEn;
        UnitPrice = unitPrice;
        Currency = currency;
        Quantity = quantity;
        UnitCode = unitCode;
        PriceListId = priceListId;
        State = "New";
        ModifierTotal = modifierTotal;
        CustomizationTotal = 0;
        // CustomizationTotal starts at zero here; customizations added later raise it and
        // recompute TotalPrice.
        TotalPrice = FullPrice;
    }

    /// <summary>
    /// Unlike a recipe customization, this does not touch ModifierTotal or TotalPrice; the modifier
    /// total is the one given to the constructor.
    /// </summary>
    internal void AddModifier(Guid modifierId, string nameAr, string nameEn, decimal priceAdjustment)
    {
        _modifiers.Add(new OrderLineModifier(TenantId, Id, modifierId, nameAr, nameEn, priceAdjustment));
    }

    // One recipe ingredient the guest held, swapped, or doubled. Its price adjustment goes into
    // CustomizationTotal, so FullPrice sees it.
    internal void AddRecipeCustomization(Guid productRecipeId, Guid originalInventoryItemId,
        string originalNameAr, string originalNameEn, decimal originalQuantity, Guid originalUomId,
        RecipeCustomizationAction action, Guid? substituteInventoryItemId,
        string? substituteNameAr, string? substituteNameEn, decimal priceAdjustment)
    {
        _recipeCustomizations.Add(new OrderLineRecipeCustomization(TenantId, Id, productRecipeId,
            originalInventoryItemId, originalNameAr, originalNameEn, originalQuantity, originalUomId,
            action, substituteInventoryItemId, substituteNameAr, substituteNameEn, priceAdjustment));
        // A negative adjustment lowers the price. Recomputing from FullPrice also drops any line
        // discount applied before.
        CustomizationTotal += priceAdjustment;
        TotalPrice = FullPrice;
    }

    /// <summary>
    /// The merged sum is validated, not the addend, so two valid halves can still be rejected
    /// together.
    /// </summary>
    internal void MergeQuantity(decimal additionalQuantity)
    {
        EnsureNotTimed();
        var next = Quantity + additionalQuantity;
        QuantityRules.Validate(next, UnitCode, SaleUnits.MaxDecimalsOf(UnitCode));
        Quantity = next;
        TotalPrice = FullPrice;
    }

    /// <summary>
    /// Serial-tracked lines must stay at exactly 1; the unit-decimal check runs first.
    /// </summary>
    internal void SetQuantity(decimal newQuantity)
    {
        EnsureNotTimed();
        QuantityRules.Validate(newQuantity, UnitCode, SaleUnits.MaxDecimalsOf(UnitCode));
        if (SerialNumber != null && newQuantity != 1)
            throw new DomainException("SERIAL_QUANTITY_FIXED", "Serial-tracked lines are always quantity 1.");
        Quantity = newQuantity;
        TotalPrice = FullPrice;
    }

    // Binds the line to its timer session; from then on the line is timed.
    internal void BindTimer(Guid timerId, int timedMinutes, string interval, DateTime sentAt)
    {
        // Checks neither the state nor an existing timer; a second call rebinds. The interval text
        // replaces any notes.
        TimerId = timerId;
        TimedMinutes = timedMinutes;
        Notes = interval;
        SentAt = sentAt;
    }

    /// <summary>Only an untimed, unsent line may be taken off outright; a sent one is voided with a reason.</summary>
    internal void EnsureRemovable()
    {
        EnsureNotTimed();
        if (SentAt.HasValue)
            throw new DomainException(
                "ORDER_SENT_VOID_REQUIRED",
                "This item was already sent to the kitchen. Void it with a reason instead, so the kitchen is told.");
    }

    private void EnsureNotTimed()
    {
        if (TimerId.HasValue)
            throw new DomainException(
                "TIMED_LINE_FIXED",
                "A timed line is fixed by its session — void it to take it off the ticket.");
    }

    /// <summary>
    /// Mark this line as sent to the kitchen. A line already sent keeps its first stamp.
    /// </summary>
    internal void MarkSent(DateTime sentAt)
    {
        // Re-sending keeps the first time, so the kitchen's wait clock does not restart.
        if (SentAt.HasValue) return;
        SentAt = sentAt;
    }

    /// <summary>
    /// Recomputing TotalPrice here discards any line discount the line had.
    /// </summary>
    internal void SetUnitPrice(decimal newUnitPrice)
    {
        if (newUnitPrice < 0)
            throw new DomainException("INVALID_PRICE", "Unit price cannot be negative.");
        if (!IsActive)
            throw new DomainException("ORDER_NOT_ACTIVE", "Cannot change the price of a voided, cancelled, or gifted line.");
        UnitPrice = newUnitPrice;
        TotalPrice = FullPrice;
    }

    /// <summary>
    /// Voided, gifted and cancelled are terminal; a line cannot move between them. A zero total
    /// keeps it out of the bill's sum.
    /// </summary>
    internal void Void()
    {
        if (State == "Voided") throw new DomainException("ORDER_ALREADY_VOIDED", "Order is already voided.");
        if (State == "Gifted") throw new DomainException("ORDER_ALREADY_GIFTED", "Cannot void a gifted order.");
        if (State == "Cancelled") throw new DomainException("ORDER_CANCELLED", "Cannot void a cancelled order.");
        State = "Voided";
        TotalPrice = 0;
    }

    internal void Gift()
    {
        if (State == "Gifted") throw new DomainException("ORDER_ALREADY_GIFTED", "Order is already gifted.");
        if (State == "Voided") throw new DomainException("ORDER_ALREADY_VOIDED", "Cannot gift a voided order.");
        if (State == "Cancelled") throw new DomainException("ORDER_CANCELLED", "Cannot gift a cancelled order.");
        State = "Gifted";
        TotalPrice = 0;
    }

    /// <summary>
    /// Capped at the current total, so the line never goes negative. Example: total 30 and discount
    /// 50 leave 0. A second call stacks on the first.
    /// </summary>
    internal void ApplyLineDiscount(decimal discountAmount)
    {
        var actual = Math.Min(discountAmount, TotalPrice);
        TotalPrice -= actual;
    }

    // The line's own full price, before any ApplyLineDiscount — recomputed from UnitPrice,
    // ModifierTotal, CustomizationTotal, and Quantity rather than stored, so a discount can be undone
    // by recomputing FullPrice instead of remembering what the original TotalPrice was.
    internal decimal FullPrice => Math.Round((UnitPrice + ModifierTotal + CustomizationTotal) * Quantity, 2, MidpointRounding.AwayFromZero);

    // A live line carries a line discount when its total is below its full price.
    internal bool HasLineDiscount => IsActive && TotalPrice < FullPrice;

    // The money the line's own discount saved. Zero for a line without a discount.
    public decimal LineDiscount
    {
        get
        {
            if (!HasLineDiscount) return 0;
            // Example: full price 40 and total 34 give a discount of 6.
            return FullPrice - TotalPrice;
        }
    }

    // Undo this line's discount — recompute TotalPrice from its parts instead of remembering the
    // pre-discount value. Refuses a line with no discount to clear rather than being a silent no-op.
    internal void ClearLineDiscount()
    {
        if (!IsActive)
            throw new DomainException("ORDER_NOT_ACTIVE", "Cannot clear a discount on a voided, cancelled, or gifted line.");
        if (!HasLineDiscount)
            throw new DomainException("LINE_DISCOUNT_NOT_FOUND", "This order line has no discount to remove.");
        // Also wipes stacked discounts, since FullPrice holds no discount.
        TotalPrice = FullPrice;
    }

    internal bool IsActive => IsLive;

    /// <summary>A line the bill can act on — not voided, not cancelled, not gifted.</summary>
    public bool IsLive => State != "Voided" && State != "Cancelled" && State != "Gifted";

    /// <summary>A line still to be sent to the kitchen — unsent, live, and not timed.</summary>
    public bool IsSendable => !SentAt.HasValue && IsLive && !IsTimed;

    /// <summary>
    /// A new, unsent line without modifiers, customizations, serial number, timer, or measured unit is safe to
    /// bump rather than duplicate — the common quick-add case (two Burgers become one line with Quantity 2).
    /// </summary>
    internal bool CanMerge =>
        State == "New" && SentAt is null && ModifierTotal == 0 && _modifiers.Count == 0 &&
        CustomizationTotal == 0 && _recipeCustomizations.Count == 0 &&
        SerialNumber == null && TimerId == null && !SaleUnits.IsMeasured(UnitCode);

    public void SetSerialNumber(string serialNumber)
    {
        if (string.IsNullOrWhiteSpace(serialNumber))
            throw new DomainException("INVALID_SERIAL", "Serial number cannot be empty.");

        // Stored as given, untrimmed. SetQuantity reads it, so set the serial before changing the
        // quantity.
        SerialNumber = serialNumber;
    }

    public void SetBatchInfo(string batchNumber, DateTime? expiryDate)
    {
        if (string.IsNullOrWhiteSpace(batchNumber))
            throw new DomainException("INVALID_BATCH", "Batch number cannot be empty.");

        BatchNumber = batchNumber;
        // A null expiry is allowed, for a batch with no known expiry.
        BatchExpiryDate = expiryDate;
    }

    public void SetUnitCost(decimal costPerUnit)
    {
        if (costPerUnit < 0)
            throw new DomainException("INVALID_COST", "Unit cost cannot be negative.");
        UnitCost = costPerUnit;
    }
}

/// <summary>
/// A snapshot of one modifier as charged, names included, tied to a line by OrderLineId.
/// </summary>
public class OrderLineModifier : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid OrderLineId { get; private set; }
    public Guid ModifierId { get; private set; }
    public string NameAr { get; private set; } = string.Empty;
    public string NameEn { get; private set; } = string.Empty;
    public decimal PriceAdjustment { get; private set; }

    // Needed by EF Core
    private OrderLineModifier() { }

    internal OrderLineModifier(Guid tenantId, Guid orderLineId, Guid modifierId, string nameAr, string nameEn, decimal priceAdjustment)
    {
        TenantId = tenantId;
        OrderLineId = orderLineId;
        ModifierId = modifierId;
        NameAr = nameAr;
        NameEn = nameEn;
        PriceAdjustment = priceAdjustment;
    }
}
