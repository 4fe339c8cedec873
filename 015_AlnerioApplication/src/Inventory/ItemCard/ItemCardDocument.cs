namespace Alnerio.Application.Inventory.ItemCard;

/// <summary>
/// Документ, породивший движение, с филиалом и магазином-контрагентом.
/// </summary>
public sealed record ItemCardDocument(
    string Kind,
    string Number,
    Guid? DocumentId,
    DateTime? DocumentDate,
    string CounterpartBranchName,
    string? CounterpartStoreName = null);
