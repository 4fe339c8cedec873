using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Procurement.Enums;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Procurement.Queries;

/// <summary>
/// Búsqueda de candidatas para "Crear Factura de Devolución".
/// Devuelve únicamente tickets que ya tienen contraparte fiscal cerrada.
/// </summary>
public record SearchReturnTicketsQuery(
    string? DisplayNumber = null,
    string? SerialNumber = null,
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    int Limit = SearchReturnTicketsQuery.DefaultLimit) : IRequest<ReturnTicketSearchResultDto>, IRequirePermission
{
    public const int DefaultLimit = 20;
    public const int MaxLimit = 100;

    /// <summary>
    /// The handler runs only for callers holding this permission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "returns:create";
}

public class SearchReturnTicketsQueryHandler
    : IRequestHandler<SearchReturnTicketsQuery, ReturnTicketSearchResultDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public SearchReturnTicketsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<ReturnTicketSearchResultDto> Handle(SearchReturnTicketsQuery request, CancellationToken ct)
    {
        // Out-of-range limits are clamped, not rejected. For example, 0 becomes 1 and 500 becomes
        // 100.
        var limit = Math.Clamp(request.Limit, 1, SearchReturnTicketsQuery.MaxLimit);

        // Results are always scoped to the current tenant's company, before any optional filter is
        // applied.
        var query = _db.Entities<PurchaseReceiptDeviceTicket>()
            .Where(t => t.CompanyId == _tenant.CompanyId);

        var displayNumber = Normalize(request.DisplayNumber);
        if (displayNumber is not null)
            query = query.Where(t => t.DisplayNumber == displayNumber);

        var serialNumber = Normalize(request.SerialNumber);
        if (serialNumber is not null)
            query = query.Where(t => t.SerialNumber == serialNumber);

        // Both date bounds are inclusive. A ToDate given as midnight excludes tickets created
        // later that same day.
        if (request.FromDate is { } from)
            query = query.Where(t => t.CreatedAt >= from);
        if (request.ToDate is { } to)
            query = query.Where(t => t.CreatedAt <= to);

        // Only tickets whose receipt and supplier invoice both exist survive the inner joins. Of
        // those, only tickets with a reverse serial, a receipt whose complementary status is not
        // NotApplicable, and an invoice with nothing paid are candidates. Ordering happens before
        // Take, so the newest matches are the ones kept.
        var candidates = await (
            from t in query
            join r in _db.Entities<PurchaseReceipt>() on t.PurchaseReceiptId equals r.Id
            join s in _db.Entities<SupplierInvoice>() on r.SupplierInvoiceId equals s.Id
            where t.ReverseSerialNumber != null                          // contraparte fiscal cerrada
               && r.ComplementaryFiscalStatus != ComplementaryPaymentStatus.NotApplicable  // PPD
               && s.PaidAmount == 0m                                     // aún sin pagos
            orderby t.CreatedAt descending
            select new ReturnTicketCandidateDto(
                t.Id,
                t.DisplayNumber,
                t.SerialNumber,
                t.ReverseSerialNumber!,
                t.ReverseSerialAliasNumber,
                r.ReceiptNumber ?? string.Empty,
                r.ComplementaryFiscalUuid,
                t.Product!.InternalCode,
                t.Product!.FullDescription,
                t.WarehouseStatus.ToString(),
                t.CreatedAt)).Take(limit).ToListAsync(ct);

        return new ReturnTicketSearchResultDto(candidates);
    }

    /// <summary>
    /// Blank or whitespace-only filters count as absent, so "  " does not restrict by number. Other
    /// values are trimmed before they are compared for an exact match.
    /// </summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
