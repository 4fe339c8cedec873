/*
 * Updates a supplier of the current tenant and returns it as a DTO. The supplier is looked up by
 * id within that tenant, so a supplier belonging to another tenant is reported as not found. The
 * Arabic name is then checked against the tenant's suppliers before all editable fields are
 * applied and saved.
 */
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

public class UpdateSupplierCommandHandler : IRequestHandler<UpdateSupplierCommand, SupplierDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<UpdateSupplierCommandHandler> _logger;

    public UpdateSupplierCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<UpdateSupplierCommandHandler> logger)
    {
        _tenant = tenant; _db = db; _logger = logger;
    }

    public async Task<SupplierDto> Handle(UpdateSupplierCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Updating supplier {SupplierId}", request.SupplierId);

        var entity = await _db.Suppliers.FirstOrDefaultAsync(s => s.Id == request.SupplierId && s.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("Supplier", request.SupplierId);

        // The supplier's own id is passed as exceptId, so the name check leaves this supplier
        // itself out.
        await SupplierNames.EnsureFreeAsync(_db, _tenant.TenantId, request.NameAr, exceptId: entity.Id, ct);

        entity.Update(request.NameAr, request.NameEn, request.ContactPerson, request.Phone, request.Email, request.Address, request.PaymentTerms);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Supplier {SupplierId} updated", entity.Id);

        // The trailing 0 is a fixed value; nothing is counted or queried here for that last DTO
        // field.
        return new SupplierDto(entity.Id, entity.NameAr, entity.NameEn, entity.ContactPerson, entity.Phone, entity.Email, entity.Address, entity.PaymentTerms, entity.IsActive, entity.CreatedAt, 0);
    }
}
