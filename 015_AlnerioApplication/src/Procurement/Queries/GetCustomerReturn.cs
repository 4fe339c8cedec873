/*
 * Loads one customer return for the current tenant and builds a read-only DTO that adds the ticket
 * number, item names, order-line product names and unit code, store name and refund method names.
 * The query record carries the return id and the permission it requires. The handler fetches the
 * return by both id and tenant, throwing NotFoundException if none matches. It then runs separate
 * untracked lookups keyed by the return's foreign ids, and a missing related row yields zero,
 * empty string, null or a default unit code instead of an error.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Queries;

public record GetCustomerReturnQuery(Guid Id)
    : IRequest<CustomerReturnDto>, IRequirePermission
{
    /// <summary>
    /// Implemented explicitly, so the permission string is only reachable through
    /// IRequirePermission and is not a public member of the query.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:view";
}

public class GetCustomerReturnQueryHandler : IRequestHandler<GetCustomerReturnQuery, CustomerReturnDto>
{
    private ICurrentTenantService tenant;
    private ITenantDbContext db;
    private ILogger<GetCustomerReturnQueryHandler> logger;

    public GetCustomerReturnQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<GetCustomerReturnQueryHandler> logger)
    {
        this.tenant = tenant;
        this.db = db;
        this.logger = logger;
    }

    public async Task<CustomerReturnDto> Handle(GetCustomerReturnQuery request, CancellationToken ct)
    {
        logger.LogInformation("Getting customer return {Id}", request.Id);

        // Only this query checks TenantId; the lookups below are keyed solely by ids read from
        // this tenant-matched row.
        var entity = await db.CustomerReturns
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.Id && x.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException("CustomerReturn", request.Id);

        var ticketNumber = await db.Tickets
            .AsNoTracking()
            .Where(t => t.Id == entity.TicketId)
            .Select(t => new { t.TicketNumber, t.DisplayNumber })
            .FirstOrDefaultAsync(ct);

        var itemInfo = await db.InventoryItems
            .AsNoTracking()
            .Where(i => i.Id == entity.InventoryItemId)
            .Select(i => new { i.NameAr, i.NameEn })
            .FirstOrDefaultAsync(ct);

        var orderLineInfo = await db.OrderLines
            .AsNoTracking()
            .Where(l => l.Id == entity.OrderLineId)
            .Select(l => new { l.ProductNameAr, l.ProductNameEn, l.UnitCode })
            .FirstOrDefaultAsync(ct);

        // An empty string covers both a missing store and a null name, so the DTO never gets a
        // null store name.
        var storeName = await db.Stores
            .AsNoTracking()
            .Where(s => s.Id == entity.StoreId)
            .Select(s => s.Name)
            .FirstOrDefaultAsync(ct) ?? string.Empty;

        // The lookup runs even when RefundMethod is null; the null check guards TryGetValue, and
        // an absent method leaves both refund names null through default.
        var methodNames = await ReturnCashRefund.MethodNamesAsync(
            db, [entity.RefundMethod], ct);
        (string NameEn, string NameAr) refundName = entity.RefundMethod is not null &&
            methodNames.TryGetValue(entity.RefundMethod, out var pair)
            ? pair
            : default;

        // Unit code always from the frozen order-line snapshot.
        return new CustomerReturnDto(
            entity.Id,
            entity.TicketId,
            ticketNumber?.TicketNumber ?? 0,
            ticketNumber?.DisplayNumber ?? string.Empty,
            entity.OrderLineId,
            entity.InventoryItemId,
            itemInfo?.NameAr,
            itemInfo?.NameEn,
            entity.BranchId,
            entity.QuantityReturned,
            entity.ReasonCode,
            entity.Notes,
            entity.Status,
            entity.IsRestockable,
            entity.OriginalSerialNumber,
            entity.OriginalBatchNumber,
            entity.CreatedAt,
            entity.ProcessedAt,
            entity.RefundMethod,
            entity.RefundAmount,
            entity.RmaRequestId,
            orderLineInfo?.ProductNameAr,
            orderLineInfo?.ProductNameEn,
            entity.StoreId,
            storeName,
            refundName.NameEn,
            refundName.NameAr,
            orderLineInfo?.UnitCode ?? "EA");
    }
}
