/*
 * Carries the input for adding a counted quantity of one inventory item to a stock count, answered
 * with a StockCountDto.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Commands;

public record AddStockCountLineCommand(
    Guid StockCountId,
    Guid InventoryItemId,
    decimal PhysicalQuantity,
    string? Notes) : IRequest<StockCountDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "procurement:manage";
}
