/*
 * Describes how to read a 13-digit scale sticker: a prefix starting with 2, a product code of
 * CodeLength digits, a value of ValueLength digits of kind ValueKind with ValueDecimals decimal
 * places, and a final check digit. Create and Update both go through Set, which runs every check
 * before assigning any field, so a rejected update leaves the rule as it was. Create stamps
 * CreatedAt and starts the rule active. Update and SetActive stamp ModifiedAt with the time the
 * caller passes in.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Catalog;

public class ScaleBarcodeRule : ITenantScoped
{
    /// <summary>
    /// The limit is counted after trimming.
    /// </summary>
    public const int NameMaxLength = 100;

    // EAN-13: prefix + code + value + one check digit.
    public const int BarcodeLength = 13;

    public Guid Id { get; private set; }
    public Guid TenantId { get; set; }
    public string Name { get; private set; } = string.Empty;
    public string Prefix { get; private set; } = string.Empty;
    public int CodeLength { get; private set; }
    public ScaleValueKind ValueKind { get; private set; }
    public int ValueLength { get; private set; }
    public int ValueDecimals { get; private set; }
    public bool IsActive { get; private set; }
    public int SortOrder { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? ModifiedAt { get; private set; }

    private ScaleBarcodeRule() { }

    public static ScaleBarcodeRule Create(
        Guid tenantId,
        string name,
        string prefix,
        int codeLength,
        ScaleValueKind valueKind,
        int valueLength,
        int valueDecimals,
        int sortOrder,
        DateTime now,
        Guid? id = null)
    {
        var rule = new ScaleBarcodeRule
        {
            Id = id ?? Guid.NewGuid(),
            TenantId = tenantId,
            IsActive = true,
            CreatedAt = now,
        };
        // If Set throws, the half-built rule is discarded and nothing is returned.
        rule.Set(name, prefix, codeLength, valueKind, valueLength, valueDecimals, sortOrder);
        return rule;
    }

    public void Update(
        string name,
        string prefix,
        int codeLength,
        ScaleValueKind valueKind,
        int valueLength,
        int valueDecimals,
        int sortOrder,
        DateTime now)
    {
        Set(name, prefix, codeLength, valueKind, valueLength, valueDecimals, sortOrder);
        ModifiedAt = now;
    }

    /// <summary>
    /// Does no validation and always moves ModifiedAt, even when the flag does not change.
    /// </summary>
    public void SetActive(bool active, DateTime now)
    {
        IsActive = active;
        ModifiedAt = now;
    }

    private void Set(
        string name,
        string prefix,
        int codeLength,
        ScaleValueKind valueKind,
        int valueLength,
        int valueDecimals,
        int sortOrder)
    {
        // Null is treated as empty, so a null name fails the length check instead of throwing a
        // NullReferenceException.
        var n = (name ?? string.Empty).Trim();
        if (n.Length == 0 || n.Length > NameMaxLength)
        {
            throw new DomainException(
                "SCALE_RULE_NAME_INVALID",
                $"A scale layout needs a name of 1–{NameMaxLength} characters.");
        }

        var p = (prefix ?? string.Empty).Trim();
        // Accepts '2' and '20' through '29', while '3', '2a' and '201' fail. Reading p[0] cannot
        // fail, because an empty prefix is already rejected by the length test before it.
        if (p.Length is < 1 or > 2 || !p.All(char.IsAsciiDigit) || p[0] != '2')
        {
            // A scale sticker is in the 20–29 range GS1 reserves for in-store codes;
            // a rule that matched anything else would swallow ordinary products.
            throw new DomainException(
                "SCALE_RULE_PREFIX_INVALID",
                "A scale sticker starts with 2 (the in-store range 20–29): one or two digits.");
        }

        // Rejects numbers cast to ScaleValueKind that match no declared member.
        if (!Enum.IsDefined(valueKind))
        {
            throw new DomainException("SCALE_RULE_VALUE_KIND_INVALID", "A scale value is a weight, a price or a count.");
        }

        if (codeLength is < 3 or > 6)
        {
            throw new DomainException(
                "SCALE_RULE_CODE_LENGTH_INVALID",
                "The scale code takes 3 to 6 digits.")
            {
                Details = new { Minimum = 3, Maximum = 6 },
            };
        }

        if (valueLength is < 3 or > 6)
        {
            throw new DomainException(
                "SCALE_RULE_VALUE_LENGTH_INVALID",
                "The value takes 3 to 6 digits.")
            {
                Details = new { Minimum = 3, Maximum = 6 },
            };
        }

        // Zero decimals are forced only for Count. The decimal count is not compared with
        // ValueLength, so 3 decimals over a 3-digit value is accepted.
        if (valueDecimals is < 0 or > 3 || (valueKind == ScaleValueKind.Count && valueDecimals != 0))
        {
            throw new DomainException(
                "SCALE_RULE_DECIMALS_INVALID",
                "Decimals are 0–3 for a weight or a price, and 0 for a count.");
        }

        // Prefix '2' (1 digit) + code 5 + value 6 + check 1 = 13, accepted. Prefix '21' (2) + 5 +
        // 5 + 1 = 13 also fits, but '21' + 6 + 5 + 1 = 14 fails. The separate length ranges alone
        // would allow totals from 8 to 15.
        var digits = p.Length + codeLength + valueLength + 1;
        if (digits != BarcodeLength)
        {
            // Every layout must add up to the full sticker length, check digit included.
            throw new DomainException(
                "SCALE_RULE_LENGTH_MISMATCH",
                $"Prefix, code, value and the check digit make {digits} digits; a scale sticker has {BarcodeLength}.")
            {
                Details = new { Digits = digits, Expected = BarcodeLength },
            };
        }

        Name = n;
        Prefix = p;
        CodeLength = codeLength;
        ValueKind = valueKind;
        ValueLength = valueLength;
        ValueDecimals = valueDecimals;
        // SortOrder is stored as given, with no range check.
        SortOrder = sortOrder;
    }
}
