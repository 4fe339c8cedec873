/*
 * Defines the reason strings a return may carry, as named constants plus one array holding them
 * all.
 */
namespace Alnerio.Application.Procurement;

/// <summary>The reason buckets granular returns/credit notes carry, as one allowlist.</summary>
public static class ReturnReasonCodes
{
    public const string Defective = "Defective";
    public const string WrongItem = "WrongItem";
    public const string CustomerRequest = "CustomerRequest";
    public const string Expired = "Expired";
    public const string Damaged = "Damaged";
    public const string Other = "Other";

    /// <summary>
    /// A new code must be added here too, or it falls outside the list.
    /// </summary>
    public static readonly string[] All =
        { Defective, WrongItem, CustomerRequest, Expired, Damaged, Other };
}
