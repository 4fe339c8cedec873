/*
 * Declares a request that cancels a stock count by its id and returns a StockCountDto. The request
 * is marked as auditable and as needing a permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Commands;

/// <summary>
/// Cancels a stock count. Requires "procurement:manage".
/// </summary>
public record CancelStockCountCommand(Guid StockCountId)
    : IRequest<StockCountDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "procurement:manage";
}
