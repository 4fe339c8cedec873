/*
 * Updates one ticket numerator of the current tenant and returns it with usage figures. The
 * handler looks the numerator up by id and tenant, changes it through its own Update method and
 * saves it. It then counts the tenant's ticket types and departments that reference the numerator,
 * so the returned counts match the stored state.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Commands;

public class UpdateTicketNumeratorCommandHandler : IRequestHandler<UpdateTicketNumeratorCommand, TicketNumeratorDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public UpdateTicketNumeratorCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db     = db;
    }

    public async Task<TicketNumeratorDto> Handle(UpdateTicketNumeratorCommand request, CancellationToken ct)
    {
        // Filtering on tenant as well as id means another tenant's numerator raises
        // NotFoundException, the same as an unknown id.
        var numerator = await _db.TicketNumerators
            .FirstOrDefaultAsync(n => n.Id == request.Id && n.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(TicketNumerator), request.Id);

        numerator.Update(request.Name, request.Prefix, request.PadWidth, request.ResetPolicy);
        await _db.SaveChangesAsync(ct);

        // The Guid? cast matches the nullable reference column, so rows with no numerator are
        // never counted.
        var usageCount = await _db.TicketTypes
            .CountAsync(t => t.TenantId == _tenant.TenantId && t.TicketNumeratorId == (Guid?)numerator.Id, ct);

        var departmentCount = await _db.Departments
            .CountAsync(d => d.TenantId == _tenant.TenantId && d.TicketNumeratorId == (Guid?)numerator.Id, ct);

        return new TicketNumeratorDto(
            numerator.Id, numerator.Name, numerator.SystemKey, numerator.Prefix,
            numerator.PadWidth, numerator.ResetPolicy, numerator.HasIssued,
            usageCount, departmentCount, numerator.CreatedAt);
    }
}
