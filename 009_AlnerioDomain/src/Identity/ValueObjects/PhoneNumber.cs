/*
 * Builds a phone value by removing every character other than digits and '+', then requiring at
 * least eight characters to remain. Blank input throws. Equality uses the cleaned string, so
 * differently formatted numbers are equal.
 */
using System.Text.RegularExpressions;
using Alnerio.Domain.Common;

namespace Alnerio.Domain.Identity.ValueObjects;

/// <summary>
/// Basic phone-number value object — strips formatting characters and requires 8+ chars.
/// </summary>
public partial class PhoneNumber : ValueObject
{
    [GeneratedRegex(@"[^\d+]")]
    private static partial Regex NonDigitOrPlusRegex();

    public string Value { get; }

    private PhoneNumber(string value) => Value = value;

    public static PhoneNumber Create(string phoneNumber)
    {
        if (string.IsNullOrWhiteSpace(phoneNumber))
            throw new DomainException("PHONE_EMPTY", "Phone number cannot be empty.");

        var cleaned = NonDigitOrPlusRegex().Replace(phoneNumber.Trim(), "");

        // The length is counted after cleaning: "(02) 123-456" becomes "02123456" (8, accepted),
        // while "123-4567" becomes "1234567" (7, refused).
        if (cleaned.Length < 8)
            throw new DomainException("PHONE_TOO_SHORT", "Phone number must be at least 8 characters.");

        return new PhoneNumber(cleaned);
    }

    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value;
}
