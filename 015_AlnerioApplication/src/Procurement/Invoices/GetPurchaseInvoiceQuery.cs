/*
 * Fetches one purchase invoice by id through the mediator, and the request declares the permission
 * and feature it requires. The handler loads the business calendar first. It then hands the
 * database context, current tenant id, the calendar's IANA time zone id and the invoice id to a
 * shared reader, which builds the returned DTO.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Invoices;

public sealed record GetPurchaseInvoiceQuery(Guid Id)
    : IRequest<PurchaseInvoiceDto>, IRequirePermission, IRequireFeature
{
    string IRequirePermission.RequiredPermission => "procurement:view";
    string IRequireFeature.RequiredFeature => "Procurement";
}

public sealed class GetPurchaseInvoiceQueryHandler
    : IRequestHandler<GetPurchaseInvoiceQuery, PurchaseInvoiceDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;

    public GetPurchaseInvoiceQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
    }

    public async Task<PurchaseInvoiceDto> Handle(
        GetPurchaseInvoiceQuery request,
        CancellationToken ct)
    {
        // The calendar is awaited before reading because its zone id is an argument to the reader,
        // and the token reaches both calls.
        var cal = await _calendar.GetAsync(ct);
        return await PurchaseInvoiceReader.ReadAsync(
            _db,
            _tenant.TenantId,
            cal.IanaZoneId(),
            request.Id,
            ct);
    }
}
