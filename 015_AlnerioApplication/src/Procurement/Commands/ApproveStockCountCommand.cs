/*
 * Declares the stock-count approval request, which yields a StockCountDto and declares a
 * permission but, unlike the purchase-order request, no required feature.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

/// <summary>
/// MissingSerials is optional and defaults to null; it maps Guid keys to lists of serial strings.
/// </summary>
public record ApproveStockCountCommand(
    Guid StockCountId,
    IReadOnlyDictionary<Guid, List<string>>? MissingSerials = null) : IRequest<StockCountDto>,
    IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "procurement:manage";
}
