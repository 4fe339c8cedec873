using System.Text.RegularExpressions;
using Alnerio.Domain.Common;

namespace Alnerio.Domain.Identity.ValueObjects;

/// <summary>
/// Email value object — validates & normalises at construction.
/// </summary>
public partial class Email : ValueObject
{
    [GeneratedRegex(@"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$")]
    private static partial Regex EmailRegex();

    public string Value { get; }

    private Email(string value) => Value = value;

    public static Email Create(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            throw new DomainException("EMAIL_EMPTY", "Email address cannot be empty.");

        // Normalising before the match means the checked text and the stored value are the same
        // string.
        var normalised = email.Trim().ToLowerInvariant();

        if (!EmailRegex().IsMatch(normalised))
            throw new DomainException("EMAIL_INVALID", $"'{normalised}' is not a valid email address.");

        return new Email(normalised);
    }

    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value;
}
