/*
 * Defines the request that loads a ticket for a return, and the records that make up its answer:
 * the ticket's lines with their sold, already-returned and returnable quantities, refund tenders,
 * and products that cannot be returned. The request carries only the ticket id and names the
 * permission it needs.
 */
using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;

namespace Alnerio.Application.Procurement.Queries;

public record ReturnEligibleLineDto(
    Guid OrderLineId,
    Guid ProductId,
    string ProductNameAr,
    string ProductNameEn,
    decimal UnitPrice,
    decimal QuantitySold,
    decimal QuantityAlreadyReturned,
    decimal ReturnableQuantity,
    string? SerialNumber,
    string? BatchNumber,
    bool IsSerialTracked,
    Guid? InventoryItemId,
    decimal PaidPerUnit = 0,
    decimal? MaxRefund = null,
    string UnitCode = "EA");

public record ReturnTicketDto(
    Guid TicketId,
    int TicketNumber,
    string DisplayNumber,
    DateTime ClosedAt,
    decimal GrandTotal,
    Guid BranchId,
    List<ReturnEligibleLineDto> EligibleLines,
    decimal CashRefundable = 0,
    IReadOnlyList<ReturnRefundTenderDto>? RefundTenders = null,
    IReadOnlyList<ReturnNotReturnableDto>? NotReturnable = null);
public record ReturnNotReturnableDto(Guid ProductId, string NameAr, string NameEn);

public record GetTicketForReturnQuery(Guid TicketId) : IRequest<ReturnTicketDto>, IRequirePermission
{
    /// <summary>
    /// This is an explicit interface implementation, so the permission string is reachable only
    /// through IRequirePermission, not as a public member of the query.
    /// </summary>
    string IRequirePermission.RequiredPermission => "returns:create";
}
