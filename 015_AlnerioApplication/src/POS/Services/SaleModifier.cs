/*
 * Holds one sale modifier's id, both names and its price.
 */
namespace Alnerio.Application.POS.Services;

public sealed record SaleModifier(Guid Id, string NameAr, string NameEn, decimal Price);
