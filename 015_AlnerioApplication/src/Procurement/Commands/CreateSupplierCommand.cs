/*
 * Creates a supplier for the current tenant. The handler logs the request and awaits a name check
 * on NameAr. It then builds the entity through Supplier.Create with the tenant id, adds and saves
 * it, and maps the saved entity to a SupplierDto for the caller.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

public record CreateSupplierCommand(
    string NameAr, string NameEn, string? ContactPerson, string? Phone,
    string? Email, string? Address, string? PaymentTerms) : IRequest<SupplierDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicit interface member, so this permission string is reachable only through
    /// IRequirePermission; the deactivation command asks for the same value.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:manage";
}

public class CreateSupplierCommandHandler : IRequestHandler<CreateSupplierCommand, SupplierDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<CreateSupplierCommandHandler> _logger;

    public CreateSupplierCommandHandler(ICurrentTenantService tenant, ITenantDbContext db,
        ILogger<CreateSupplierCommandHandler> logger)
    {
        _tenant = tenant; _db = db; _logger = logger;
    }

    public async Task<SupplierDto> Handle(CreateSupplierCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Creating supplier {NameAr} for tenant {TenantId}", request.NameAr, _tenant.TenantId);

        // Awaited before Create and Add, so anything that stops here leaves nothing tracked for
        // SaveChangesAsync; only NameAr is passed, never NameEn.
        await SupplierNames.EnsureFreeAsync(_db, _tenant.TenantId, request.NameAr, cancellationToken: ct);

        var supplier = Supplier.Create(
            _tenant.TenantId, request.NameAr, request.NameEn, request.ContactPerson,
            request.Phone, request.Email, request.Address, request.PaymentTerms);

        _db.Suppliers.Add(supplier);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Supplier {SupplierId} created", supplier.Id);

        // Built from the saved entity rather than the request, so Id, IsActive and CreatedAt,
        // which the request does not carry, reach the caller.
        return new SupplierDto(supplier.Id, supplier.NameAr, supplier.NameEn, supplier.ContactPerson,
            supplier.Phone, supplier.Email, supplier.Address, supplier.PaymentTerms,
            supplier.IsActive, supplier.CreatedAt);
    }
}
