using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Transfers;

/// <summary>
/// One line of a transfer. <see cref="BatchStockId"/> optionally names the source lot; null
/// means "consume automatically".
/// </summary>
public sealed record StockTransferLineInput(
    Guid InventoryItemId,
    Guid UomId,
    decimal Quantity,
    Guid? BatchStockId = null,
    List<string>? SerialNumbers = null);

/// <summary>
/// Moves stock between two stores of the same company — possibly across branches.
/// </summary>
public sealed record PostStockTransferCommand(
    Guid SourceBranchId,
    Guid SourceStoreId,
    Guid DestinationBranchId,
    Guid DestinationStoreId,
    List<StockTransferLineInput> Lines,
    string? Notes = null,
    string? IdempotencyKey = null) : IRequest<StockTransferDto>, IRequirePermission, IAuditableCommand, IRequireFeature, IInventoryItemsCommand
{
    string IRequirePermission.RequiredPermission => "inventory:transfer";
    string IRequireFeature.RequiredFeature => "Inventory";
    /// <summary>
    /// Distinct, so an item that spans several lots is listed once in the item check.
    /// </summary>
    IReadOnlyCollection<Guid> IInventoryItemsCommand.InventoryItemIds => Lines.Select(l => l.InventoryItemId).Distinct().ToList();
    /// <summary>
    /// Not a constructor parameter and has a public setter, so it can be set after the request is
    /// built.
    /// </summary>
    public Guid? StockTransferId { get; set; }
}
