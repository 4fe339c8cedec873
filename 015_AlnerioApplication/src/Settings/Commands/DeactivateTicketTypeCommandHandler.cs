/*
 * Deactivates a ticket type owned by the current tenant. It loads the row by id and tenant, then
 * runs the department check, then marks the type inactive and saves. If the check throws, nothing
 * is saved.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.Services;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Commands;

public class DeactivateTicketTypeCommandHandler : IRequestHandler<DeactivateTicketTypeCommand>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public DeactivateTicketTypeCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<Unit> Handle(DeactivateTicketTypeCommand request, CancellationToken ct)
    {
        // Matching on TenantId as well as Id makes another tenant's type look absent, so the
        // request raises NotFoundException instead of changing that type.
        var type = await _db.TicketTypes
            .FirstOrDefaultAsync(t => t.Id == request.Id && t.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(TicketType), request.Id);

        await DepartmentConfigurationService.EnsureNoActiveDepartmentUsesTicketTypeAsync(
            _db, _tenant.TenantId, request.Id, ct);

        type.Deactivate();
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
