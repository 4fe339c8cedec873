/*
 * Holds the data for per-branch daily stock limits. Each string vocabulary is a set of nameof
 * constants with an All list, and membership checks test values against that list.
 * ProductDailyAvailability stores one product's rule at one branch, and both Create and Update
 * validate it through Apply. DailyAvailabilityDay is one date's counter row. It is opened from an
 * existing rule and copies that rule's Id, ProductId and BranchId, so a rule must exist first.
 * DailyAvailabilityAdjustment records one operator act together with the remaining quantity before
 * and after it.
 */
using Alnerio.Domain.Catalog.Enums;

namespace Alnerio.Domain.Catalog.DailyAvailability;

/// <summary>
/// nameof makes each value equal its member name, so Reset is "Reset". Contains compares strings
/// ordinally, so "reset" fails the policy check in Apply.
/// </summary>
public static class AvailabilityPolicies
{
    public const string Reset = nameof(Reset);
    public const string CarryOver = nameof(CarryOver);

    public static readonly IReadOnlyList<string> All = [Reset, CarryOver];
}

/// <summary>
/// Block makes DailyAvailabilityMath.Move reject an increase larger than what remains. With Warn
/// the sale goes through and remaining can drop below zero.
/// </summary>
public static class OverSellModes
{
    public const string Block = nameof(Block);
    public const string Warn = nameof(Warn);

    public static readonly IReadOnlyList<string> All = [Block, Warn];
}

/// <summary>
/// Reset and CarryOver share their string values with AvailabilityPolicies. Deactivated is the
/// extra stamp that DailyAvailabilityMath.Deactivate produces.
/// </summary>
public static class DayCloseKinds
{
    public const string Reset = nameof(Reset);
    public const string CarryOver = nameof(CarryOver);
    public const string Deactivated = nameof(Deactivated);

    public static readonly IReadOnlyList<string> All = [Reset, CarryOver, Deactivated];
}

/// <summary>A loss posting's outcome.</summary>
public static class WriteOffStatuses
{
    /// <summary>
    /// None is the value a new DailyAvailabilityDay starts with, set by its WriteOffStatus
    /// initializer.
    /// </summary>
    public const string None = nameof(None);
    public const string Posted = nameof(Posted);
    public const string Partial = nameof(Partial);
    public const string NotLinked = nameof(NotLinked);
    public const string FeatureOff = nameof(FeatureOff);
    public const string NotPosted = nameof(NotPosted);

    public static readonly IReadOnlyList<string> All = [None, Posted, Partial, NotLinked, FeatureOff, NotPosted];
}

/// <summary>
/// DailyAvailabilityAdjustment.Create rejects any kind not listed in All.
/// </summary>
public static class AvailabilityAdjustmentKinds
{
    public const string Add = nameof(Add);
    public const string Set = nameof(Set);
    public const string Reopen = nameof(Reopen);

    public static readonly IReadOnlyList<string> All = [Add, Set, Reopen];
}

/// <summary>
/// DailyAvailabilityMath.TransitionOf returns SoldOut or BackInStock when remaining crosses zero.
/// </summary>
public static class AvailabilityActions
{
    public const string SoldOut = nameof(SoldOut);
    public const string BackInStock = nameof(BackInStock);
    public const string DayOpened = nameof(DayOpened);
    public const string DayClosed = nameof(DayClosed);

    public static readonly IReadOnlyList<string> All = [SoldOut, BackInStock, DayOpened, DayClosed];
}

/// <summary>
/// A product's daily-availability rule at one branch: policy, reset quantity, over-sell mode,
/// active flag. A plain mutable aggregate: no domain events.
/// </summary>
public class ProductDailyAvailability : Common.Interfaces.ITenantScoped
{
    /// <summary>
    /// These defaults never last, because Create always passes through Apply, which assigns all
    /// three rule fields.
    /// </summary>
    public string Policy { get; private set; } = AvailabilityPolicies.Reset;
    public decimal ResetQuantity { get; private set; }
    public string OverSell { get; private set; } = OverSellModes.Block;
    public bool IsActive { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? ModifiedAt { get; private set; }
    public Guid? ModifiedByUserId { get; private set; }

    public Guid Id { get; private set; }
    public Guid TenantId { get; set; }
    public Guid ProductId { get; private set; }
    public Guid BranchId { get; private set; }

    /// <summary>
    /// With a private constructor, code outside the class must build instances through Create, so
    /// Apply's validation always runs.
    /// </summary>
    private ProductDailyAvailability() { }

    public static ProductDailyAvailability Create(
        Guid tenantId, Guid productId, Guid branchId,
        string policy, decimal resetQuantity, string overSell,
        string unitCode, int quantityDecimals, Guid userId, DateTime now)
    {
        // The creator is recorded in ModifiedByUserId, while ModifiedAt stays null until the first
        // Update or SetActive.
        var availability = new ProductDailyAvailability
        {
            Id = Guid.NewGuid(), TenantId = tenantId, ProductId = productId, BranchId = branchId,
            CreatedAt = now, IsActive = true, ModifiedByUserId = userId
        };
        availability.Apply(policy, resetQuantity, overSell, unitCode, quantityDecimals);
        return availability;
    }

    public void Update(
        string policy, decimal resetQuantity, string overSell,
        string unitCode, int quantityDecimals, Guid userId, DateTime now)
    {
        // Apply validates everything before it assigns anything, so a rejected update leaves both
        // the rule and its audit fields unchanged.
        Apply(policy, resetQuantity, overSell, unitCode, quantityDecimals);
        ModifiedAt = now;
        ModifiedByUserId = userId;
    }

    public void SetActive(bool active, Guid userId, DateTime now)
    {
        // Setting the same state again returns early, so ModifiedAt and ModifiedByUserId are not
        // touched.
        if (IsActive == active) return;
        IsActive = active;
        ModifiedAt = now;
        ModifiedByUserId = userId;
    }

    private void Apply(string policy, decimal resetQuantity, string overSell,
        string unitCode, int quantityDecimals)
    {
        if (!AvailabilityPolicies.All.Contains(policy)) throw Invalid("policy");
        if (!OverSellModes.All.Contains(overSell)) throw Invalid("overSell");
        // Carry-over opens each day from yesterday's leftover, so a given reset quantity is
        // dropped. For example, CarryOver with 12 stores 0.
        if (policy == AvailabilityPolicies.CarryOver) resetQuantity = 0m;
        // This check runs after the zeroing, so a carry-over rule never reaches the unit checks.
        ValidateQuantity(resetQuantity, unitCode, quantityDecimals);

        Policy = policy;
        ResetQuantity = resetQuantity;
        OverSell = overSell;
    }

    /// <summary>A reset quantity is whole or exact to its own unit, and never negative.</summary>
    public static void ValidateQuantity(decimal quantity, string unitCode, int quantityDecimals)
    {
        if (quantity < 0m) throw Invalid("negative");
        // A zero quantity skips POS.QuantityRules. Only a positive quantity is checked against its
        // unit code and decimal places.
        if (quantity > 0m) POS.QuantityRules.Validate(quantity, unitCode, quantityDecimals);
    }

    /// <summary>
    /// Every failure here shares the same code and message. Only Details.reason differs: "policy",
    /// "overSell" or "negative".
    /// </summary>
    public static Common.DomainException Invalid(string reason)
        => new("DAILY_AVAILABILITY_INVALID", "This daily availability setting is not valid.")
        { Details = new { reason } };
}

/// <summary>
/// One product's one day at one branch: the five-term counter row. remaining = opening + added
/// + corrected − sold + given back. ResetQuantity/Policy/OverSell/IsActive are NOT stored
/// here — the rule lives on ProductDailyAvailability. A plain mutable aggregate: no domain events.
/// </summary>
public class DailyAvailabilityDay : Common.Interfaces.ITenantScoped
{
    /// <summary>The Store this day's row belongs to; absent, the day is the shop's.</summary>
    public Guid? StoreId { get; private set; }
    public Guid Id { get; private set; }
    public Guid TenantId { get; set; }
    public Guid ProductId { get; private set; }
    public Guid BranchId { get; private set; }
    public Guid AvailabilityId { get; private set; }
    public DateOnly BusinessDate { get; private set; }
    public string UnitCode { get; private set; } = "EA";
    public decimal Opening { get; private set; }
    public decimal Added { get; private set; }
    public decimal Corrected { get; private set; }
    public decimal Sold { get; private set; }
    public decimal GivenBack { get; private set; }
    public decimal Remaining { get; private set; }
    public int Sequence { get; private set; }
    public DateTime OpenedAt { get; private set; }
    public DateTime? ClosedAt { get; private set; }
    public string? CloseKind { get; private set; }
    public decimal Leftover { get; private set; }
    public decimal Carried { get; private set; }
    public decimal WrittenOffBase { get; private set; }
    public string WriteOffStatus { get; private set; } = WriteOffStatuses.None;

    /// <summary>
    /// Counters gives DailyAvailabilityMath a value snapshot to work on. Remaining is stored
    /// separately beside it.
    /// </summary>
    public DayCounters Counters => new(Opening, Added, Corrected, Sold, GivenBack);
    /// <summary>
    /// A day counts as open until ClosedAt is set.
    /// </summary>
    public bool IsOpen => ClosedAt is null;

    private DailyAvailabilityDay() { }

    /// <summary>
    /// Only Opening and Remaining are seeded, both with the same value, so opening 20 gives
    /// remaining 20. Added, Corrected, Sold, GivenBack and Sequence start at zero, and
    /// WriteOffStatus starts at None.
    /// </summary>
    public static DailyAvailabilityDay Open(
        Guid tenantId, ProductDailyAvailability availability,
        DateOnly businessDate, string unitCode, decimal opening, DateTime now, Guid? storeId = null)
        => new()
        {
            StoreId = storeId,
            Id = Guid.NewGuid(), TenantId = tenantId, ProductId = availability.ProductId,
            BranchId = availability.BranchId, AvailabilityId = availability.Id,
            BusinessDate = businessDate, UnitCode = unitCode,
            Opening = opening, Remaining = opening, OpenedAt = now
        };
}

/// <summary>
/// An append-only addition to the day's history — manual Add, Set and Reopen — one row per
/// operator act. A plain entity: no events, no state.
/// </summary>
public class DailyAvailabilityAdjustment : Common.Interfaces.ITenantScoped
{
    public Guid Id { get; private set; }
    public Guid TenantId { get; set; }
    public Guid DayId { get; private set; }
    public string Kind { get; private set; } = AvailabilityAdjustmentKinds.Add;
    public decimal Quantity { get; private set; }
    public decimal RemainingBefore { get; private set; }
    public decimal RemainingAfter { get; private set; }
    public Guid UserId { get; private set; }
    public Guid? TerminalId { get; private set; }
    public DateTime At { get; private set; }

    /// <summary>The client's offline mutation key, for replay, stored trimmed; null when blank.</summary>
    public string? IdempotencyKey { get; private set; }

    public const int IdempotencyKeyMaxLength = 100;

    private DailyAvailabilityAdjustment() { }

    public static DailyAvailabilityAdjustment Create(
        Guid tenantId, Guid dayId, string kind,
        decimal quantity, decimal remainingBefore, decimal remainingAfter,
        Guid userId, Guid? terminalId, DateTime at, string? idempotencyKey)
    {
        // An unknown kind throws ArgumentOutOfRangeException, not the DomainException used when
        // validating a rule.
        if (!AvailabilityAdjustmentKinds.All.Contains(kind))
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown adjustment kind.");
        // A null or whitespace key becomes null, and " k1 " is stored as "k1".
        var key = string.IsNullOrWhiteSpace(idempotencyKey) ? null : idempotencyKey.Trim();

        // Quantity and the before and after remaining values are stored exactly as given, with no
        // check that they agree with each other.
        return new DailyAvailabilityAdjustment
        {
            Id = Guid.NewGuid(), TenantId = tenantId, DayId = dayId,
            Kind = kind, Quantity = quantity,
            RemainingBefore = remainingBefore, RemainingAfter = remainingAfter,
            UserId = userId, TerminalId = terminalId, At = at, IdempotencyKey = key
        };
    }
}
