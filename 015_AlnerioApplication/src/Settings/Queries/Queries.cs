/*
 * Lists the current tenant's payment methods as DTOs, dropping inactive ones unless the request
 * asks for them, and declares a ticket-numerator listing query gated by a settings permission.
 */
using System.Linq.Expressions;
namespace Alnerio.Application.Settings.Queries;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Settings.Enums;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;


// ════════════════════════════════════════════════════════════════════
// TICKET TYPES
// ════════════════════════════════════════════════════════════════════
public record ListTicketNumeratorsQuery : IRequest<List<TicketNumeratorDto>>, IRequirePermission
{
    /// <summary>
    /// Implemented explicitly, so the permission string is reachable only through
    /// IRequirePermission and not as a public member of the query.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}
public class ListPaymentMethodsQueryHandler(
    ICurrentTenantService tenant, ITenantDbContext db,
    ILogger<ListPaymentMethodsQueryHandler> logger)
        : IRequestHandler<ListPaymentMethodsQuery, List<PaymentMethodDto>>
{
    public async Task<List<PaymentMethodDto>> Handle(ListPaymentMethodsQuery request, CancellationToken ct)
    {
        logger.LogInformation("Listing payment methods for tenant {TenantId}", tenant.TenantId);
        // AsNoTracking suits this read-only listing, and the tenant filter keeps other tenants'
        // rows out.
        var query = db.PaymentMethods.AsNoTracking().Where(p => p.TenantId == tenant.TenantId);

        if (!request.IncludeInactive)
            query = query.Where(p => p.IsActive);

        // ThenBy breaks SortOrder ties, so two methods both at SortOrder 1 come back
        // alphabetically.
        var items = await query.OrderBy(p => p.SortOrder).ThenBy(p => p.Name).ToListAsync(ct);
        // The DTO mapping runs in memory, after ToListAsync has loaded the rows.
        return items.Select(p => new PaymentMethodDto(p.Id, p.Name, p.NameAr, p.IsActive,
            p.IsOnAccount, p.SortOrder, p.CreatedAt, p.TenderType)).ToList();
    }
}
