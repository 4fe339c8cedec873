using Alnerio.Domain.POS.Enums;
using PM = Alnerio.Domain.Settings.Entities.PaymentMethod;

namespace Alnerio.Application.Settings.DTOs;

/// <summary>
/// Read model for a PaymentMethod catalog entry.
///
/// Two behavior flags:
///   IsActive      - master on/off switch. Inactive methods stay in the catalog so
///                   historical receipts still resolve the name, but cashiers can't pick them.
///   IsOnAccount   - flags the row as "account-credit" tender so the POS skips the
///                   immediate-settle step and posts the parent ticket to the tab instead.
///
/// SortOrder is the picker display order on both FE and POS.
/// </summary>
public record PaymentMethodDto(
    Guid Id,
    string Name,
    string? NameAr,
    bool IsActive,
    bool IsOnAccount,
    int SortOrder,
    DateTime CreatedAt,
    PaymentType TenderType)
{
    /// <summary>
    /// Copies each field straight across, so a column added to PaymentMethod stays off this DTO
    /// until it is added here too; the argument order must track the record's positional
    /// parameters, since Name and NameAr are both strings.
    /// </summary>
    public static PaymentMethodDto From(PM p)
        => new(p.Id, p.Name, p.NameAr, p.IsActive, p.IsOnAccount, p.SortOrder, p.CreatedAt, p.TenderType);
}
