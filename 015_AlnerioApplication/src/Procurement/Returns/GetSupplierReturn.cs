/*
 * Fetches one supplier return by id for the current tenant, exposing the permission and feature
 * names the query declares through its interfaces. The handler takes the tenant id, loads the
 * business calendar, and passes both with the requested id to SupplierReturnReader.ReadAsync,
 * whose DTO it returns.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Returns;

/// <summary>
/// Reads one supplier return — tenant-scoped. The user holds <c>procurement:view</c>.
/// </summary>
public sealed record GetSupplierReturnQuery(Guid Id) : IRequest<SupplierReturnDto>, IRequirePermission, IRequireFeature
{
    string IRequirePermission.RequiredPermission => "procurement:view";
    string IRequireFeature.RequiredFeature => "Procurement";
}

public sealed class GetSupplierReturnQueryHandler : IRequestHandler<GetSupplierReturnQuery, SupplierReturnDto>
{
    private readonly ICurrentTenantService tenant;
    private readonly ITenantDbContext db;
    private readonly IBusinessCalendarProvider calendar;

    public GetSupplierReturnQueryHandler(
        ICurrentTenantService tenant, ITenantDbContext db, IBusinessCalendarProvider calendar)
    {
        this.tenant = tenant;
        this.db = db;
        this.calendar = calendar;
    }

    public async Task<SupplierReturnDto> Handle(GetSupplierReturnQuery request, CancellationToken ct)
    {
        // The tenant comes from the service rather than the request, so callers supply only the
        // return id.
        Guid tenantId = tenant.TenantId;
        // The calendar is loaded first because its IANA zone id is an argument to the reader.
        BusinessCalendar businessCalendar = await calendar.GetAsync(ct);
        return await SupplierReturnReader.ReadAsync(db, tenantId, businessCalendar.IanaZoneId(),
            request.Id, ct);
    }
}
