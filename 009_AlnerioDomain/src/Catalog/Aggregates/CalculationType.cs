using Alnerio.Domain.Catalog.Enums;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Catalog.Aggregates;

public class CalculationType : AggregateRoot, ITenantScoped
{
    public Guid TenantId { get; set; }
    public string NameAr { get; set; } = string.Empty;
    public string NameEn { get; set; } = string.Empty;
    public CalculationMethod Method { get; set; }
    public CalculationBasis Basis { get; set; }
    public decimal Rate { get; set; }
    public bool IsTax { get; set; }
    public bool IsSurcharge { get; set; }
    public RoundingRule RoundingRule { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public bool IsQuickAccess { get; set; }
    public decimal? MaxDiscountPercent { get; set; }
    public DateTime CreatedAt { get; set; }

    public CalculationType() { }

    public static CalculationType Create(
        Guid tenantId,
        string nameAr, string nameEn,
        CalculationMethod method, CalculationBasis basis,
        decimal rate, bool isTax, RoundingRule roundingRule = RoundingRule.NearestPiaster,
        int sortOrder = 0, bool isSurcharge = false)
    {
        if (string.IsNullOrWhiteSpace(nameAr))
            throw new DomainException("CALC_NAME_AR_EMPTY", "Arabic calculation type name cannot be empty.");
        // The rate is never negative; a reduction comes from the sign applied in CalculateSigned.
        if (rate < 0)
            throw new DomainException("CALC_RATE_NEGATIVE", "Calculation type rate cannot be negative.");
        // A percentage rate runs from 0 to 100; fixed and per-unit rates have no upper bound.
        if (method == CalculationMethod.Percentage && rate > 100m)
            throw new DomainException("CALC_PERCENTAGE_RATE_INVALID", "Percentage rate cannot exceed 100.");

        return new CalculationType
        {
            TenantId = tenantId,
            NameAr = nameAr,
            NameEn = nameEn,
            Method = method,
            Basis = basis,
            Rate = rate,
            IsTax = isTax,
            IsSurcharge = !isTax && isSurcharge,
            RoundingRule = roundingRule,
            SortOrder = sortOrder,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The rate's sign is checked here; the percentage limit depends on the method, which
    /// Configure may change in the same command, so Configure checks it.
    /// </summary>
    public void Update(string nameAr, string nameEn, decimal rate, bool isActive)
    {
        if (string.IsNullOrWhiteSpace(nameAr))
            throw new DomainException("CALC_NAME_AR_EMPTY", "Arabic calculation type name cannot be empty.");
        if (rate < 0)
            throw new DomainException("CALC_RATE_NEGATIVE", "Calculation type rate cannot be negative.");

        NameAr = nameAr;
        NameEn = nameEn;
        Rate = rate;
        IsActive = isActive;
    }

    /// <summary>
    /// Redefines how this line is applied - how its amount is computed, what it adds to, how it is
    /// rounded, whether it is a tax or a surcharge. The sign (addition vs reduction) is not stored
    /// here: it is derived from IsTax/IsSurcharge via <see cref="CalculateSigned(decimal)"/>.
    /// </summary>
    public void Configure(
        CalculationMethod method, CalculationBasis basis, RoundingRule roundingRule,
        decimal rate, bool isTax, bool isSurcharge)
    {
        if (rate < 0)
            throw new DomainException("CALC_RATE_NEGATIVE", "Calculation type rate cannot be negative.");
        if (method == CalculationMethod.Percentage && rate > 100m)
            throw new DomainException("CALC_PERCENTAGE_RATE_INVALID", "Percentage rate cannot exceed 100.");

        Method = method;
        Basis = basis;
        RoundingRule = roundingRule;
        Rate = rate;
        IsTax = isTax;
        IsSurcharge = !isTax && isSurcharge;
    }

    public void Activate()
    {
        // Activate and Deactivate throw when nothing would change, unlike
        // ProductDailyAvailability.SetActive, which returns quietly.
        if (IsActive) throw new DomainException("ALREADY_ACTIVE", "Calculation type is already active.");
        IsActive = true;
    }

    public void Deactivate()
    {
        if (!IsActive) throw new DomainException("ALREADY_INACTIVE", "Calculation type is already inactive.");
        IsActive = false;
    }

    public decimal Calculate(decimal baseAmount)
    {
        var result = Method switch
        {
            CalculationMethod.Percentage => baseAmount * (Rate / 100m),
            CalculationMethod.FixedAmount => Rate,
            CalculationMethod.RatePerUnit => baseAmount * Rate,
            _ => throw new DomainException("UNKNOWN_CALC_METHOD", $"Unknown calculation method: {Method}")
        };

        return ApplyRounding(result);
    }

    /// <summary>
    /// Calculates the absolute amount this line contributes, then applies its sign: tax and
    /// surcharge lines add their amount; every other line reduces by it.
    /// </summary>
    public decimal CalculateSigned(decimal baseAmount)
    {
        // The absolute value is taken first, so a negative base cannot flip the sign chosen below.
        var magnitude = Math.Abs(Calculate(baseAmount));
        return IsTax || IsSurcharge ? magnitude : -magnitude;
    }

    /// <summary>
    /// Every rule other than NoRounding works to two decimals. Example: 12.345 gives 12.35 to the
    /// nearest piaster, 12.35 rounded up and 12.34 rounded down.
    /// </summary>
    private decimal ApplyRounding(decimal value) => RoundingRule switch
    {
        RoundingRule.NearestPiaster => Math.Round(value, 2, MidpointRounding.AwayFromZero),
        RoundingRule.RoundUp => Math.Ceiling(value * 100) / 100,
        RoundingRule.RoundDown => Math.Floor(value * 100) / 100,
        RoundingRule.NoRounding => value,
        _ => Math.Round(value, 2, MidpointRounding.AwayFromZero)
    };
}
