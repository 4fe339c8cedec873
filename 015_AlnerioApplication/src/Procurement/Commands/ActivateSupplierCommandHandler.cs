/*
 * Activates one supplier in the current tenant by loading it with its id and tenant, calling its
 * Activate method, then saving, with log lines before and after.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

public class ActivateSupplierCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<ActivateSupplierCommandHandler> logger) : IRequestHandler<ActivateSupplierCommand>
{
    public async Task Handle(ActivateSupplierCommand request, CancellationToken ct)
    {
        logger.LogInformation("Activating supplier {SupplierId}", request.SupplierId);
        // The TenantId filter makes a supplier id from another tenant count as not found, so
        // NotFoundException is thrown and nothing is saved.
        var supplier = await db.Suppliers.FirstOrDefaultAsync(s => s.Id == request.SupplierId && s.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Supplier), request.SupplierId);
        supplier.Activate();
        await db.SaveChangesAsync(ct);
        logger.LogInformation("Supplier {SupplierId} activated", supplier.Id);
    }
}
