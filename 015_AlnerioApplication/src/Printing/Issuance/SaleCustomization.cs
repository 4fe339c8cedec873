/*
 * Describes an item removed from a sale line, with an optional substitute, an action and a delta.
 */
namespace Alnerio.Application.Printing.Issuance;

public sealed record SaleCustomization(Guid RemovedItemId, Guid? SubstituteItemId, string Action, decimal Delta);
