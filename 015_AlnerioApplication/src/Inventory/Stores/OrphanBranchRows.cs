/*
 * Immutable value-equal record pairing a table name with a count and branch ids.
 */
namespace Alnerio.Application.Inventory.Stores;

public sealed record OrphanBranchRows(string Table, int Count, IReadOnlyList<Guid> BranchIds);
