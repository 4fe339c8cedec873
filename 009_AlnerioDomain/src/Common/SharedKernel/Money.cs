namespace Alnerio.Domain.Common.SharedKernel;

/// <summary>
/// A monetary amount in the domain's native currency unit — alnerio units
/// (pounds), not piasters (ADR-002's storage convention). Convert at the
/// API/storage boundary via <see cref="Piasters"/>; nothing inside the domain
/// ever sees the integer representation.
/// </summary>
/// <remarks>
/// Currency mixing is rejected loudly — ADR-002's "illegal states" rule. Every
/// money operation checks both sides and fails fast rather than silently
/// combining EGP with something else.
/// </remarks>
public record Money(decimal Amount, string Currency)
{
    /// <summary>Egyptian pounds — the domain's default currency.</summary>
    public static Money EGP(decimal amount) => new(amount, Currency: "EGP");

    /// <summary>
    /// Zero defaults to EGP; pass the currency when summing another currency, or the first Add
    /// throws CURRENCY_MISMATCH.
    /// </summary>
    public static Money Zero(string currency = "EGP") => new(0m, currency);

    public Money Add(Money other)
    {
        // Ordinal string equality, so "egp" and "EGP" count as different currencies.
        if (Currency != other.Currency)
            throw new DomainException("CURRENCY_MISMATCH", $"Cannot add {other.Currency} to {Currency}.");
        return this with { Amount = Amount + other.Amount };
    }

    public Money Subtract(Money other)
    {
        if (Currency != other.Currency)
            throw new DomainException("CURRENCY_MISMATCH", $"Cannot subtract {other.Currency} from {Currency}.");
        return this with { Amount = Amount - other.Amount };
    }

    /// <summary>
    /// No currency check is needed: the factor is a bare decimal. The result is not rounded, so
    /// 10.00 × 0.333 keeps 3.33000.
    /// </summary>
    public Money Multiply(decimal factor) => this with { Amount = Amount * factor };

    public Money Negate() => this with { Amount = -Amount };

    /// <summary>
    /// N2 formats with the current culture and rounds only for display; Amount keeps its full
    /// precision.
    /// </summary>
    public override string ToString() => $"{Amount:N2} {Currency}";
}
