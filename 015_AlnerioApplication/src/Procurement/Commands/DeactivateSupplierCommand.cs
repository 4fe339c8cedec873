/*
 * Marks one supplier of the current tenant inactive. The handler loads it by id within the tenant
 * and throws NotFoundException when no match exists. Otherwise it calls Deactivate on the tracked
 * entity and saves.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

public record DeactivateSupplierCommand(Guid SupplierId) : IRequest, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "procurement:manage";
}

public class DeactivateSupplierCommandHandler : IRequestHandler<DeactivateSupplierCommand>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<DeactivateSupplierCommandHandler> _logger;

    public DeactivateSupplierCommandHandler(ICurrentTenantService tenant, ITenantDbContext db,
        ILogger<DeactivateSupplierCommandHandler> logger)
    {
        _tenant = tenant; _db = db; _logger = logger;
    }

    public async Task Handle(DeactivateSupplierCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Deactivating supplier {SupplierId}", request.SupplierId);

        // Matching TenantId as well as Id means an id belonging to another tenant behaves like an
        // unknown one and raises NotFoundException.
        var supplier = await _db.Suppliers
            .FirstOrDefaultAsync(s => s.Id == request.SupplierId && s.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Supplier), request.SupplierId);

        supplier.Deactivate();
        // Persists the change made by Deactivate; no Remove is called, so the supplier row stays
        // and is only updated.
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Supplier {SupplierId} deactivated", supplier.Id);
    }
}
