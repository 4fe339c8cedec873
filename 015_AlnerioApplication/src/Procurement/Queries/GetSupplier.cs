/*
 * Builds the DTO for one supplier of the current tenant from two read-only queries run in turn.
 * The supplier lookup comes first and throws NotFoundException when no row matches both id and
 * tenant. The second query, which finds the latest CreatedAt among the supplier's transactions
 * typed "Payment", therefore runs only for a supplier the tenant owns. The DTO copies the supplier
 * fields, passes CurrentBalance through Piasters.ToEgp and adds that payment time.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Domain.Common.SharedKernel;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
namespace Alnerio.Application.Procurement.Queries;
public record GetSupplierQuery(Guid SupplierId)
    : Alnerio.Mediation.IRequest<SupplierDto>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "procurement:view";
}
public class GetSupplierQueryHandler : Alnerio.Mediation.IRequestHandler<GetSupplierQuery, SupplierDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<GetSupplierQueryHandler> _logger;

    public GetSupplierQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<GetSupplierQueryHandler> logger)
    { _tenant = tenant; _db = db; _logger = logger; }

    public async Task<SupplierDto> Handle(GetSupplierQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Getting supplier {SupplierId}", request.SupplierId);

        var supplier = await _db.Suppliers
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == request.SupplierId && s.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Supplier), request.SupplierId);

        // Derive LastPaymentAt from persisted supplier-payment transactions.
        var lastPaymentAt = await _db.SupplierTransactions
            .AsNoTracking()
            .Where(t => t.SupplierId == supplier.Id && t.Type == "Payment")
            .MaxAsync(t => (DateTime?)t.CreatedAt, ct);

        // MaxAsync over the nullable cast yields null when the supplier has no payments, instead
        // of failing on an empty set. That null passes through, while a found time is marked UTC
        // by SpecifyKind without its clock value changing.
        return new SupplierDto(
            supplier.Id,
            supplier.NameAr,
            supplier.NameEn,
            supplier.ContactPerson,
            supplier.Phone,
            supplier.Email,
            supplier.Address,
            supplier.PaymentTerms,
            supplier.IsActive,
            supplier.CreatedAt,
            Piasters.ToEgp(supplier.CurrentBalance),
            lastPaymentAt.HasValue
                ? DateTime.SpecifyKind(lastPaymentAt.Value, DateTimeKind.Utc)
                : (DateTime?)null);
    }
}
