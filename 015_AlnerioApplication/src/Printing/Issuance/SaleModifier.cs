/*
 * Holds a modifier applied to a sale line, with its name and price.
 */
namespace Alnerio.Application.Printing.Issuance;

public sealed record SaleModifier(Guid ModifierId, string Name, decimal Price);
