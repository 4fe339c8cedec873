/*
 * Activates a department of the current tenant. It loads the department, returns at once if it is
 * already active, collects its linked entity screen ids, validates its ticket type, entry mode and
 * screens, then marks it active and saves.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.Services;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Commands;

public class ActivateDepartmentCommandHandler : IRequestHandler<ActivateDepartmentCommand, Unit>
{
    private ICurrentTenantService _tenant;
    private ITenantDbContext _db;
    public ActivateDepartmentCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }
    public async Task<Unit> Handle(ActivateDepartmentCommand request, CancellationToken ct)
    {
        // The tenant filter makes a department of another tenant report as not found, just like a
        // missing id.
        var department =  await _db.Departments.FirstOrDefaultAsync(d => d.Id == request.Id && d.TenantId == _tenant.TenantId, ct) ?? throw new NotFoundException(nameof(Department), request.Id);
        // Already active means no validation and no save, so repeating the command changes
        // nothing.
        if (department.IsActive) return Unit.Value;
        var entityScreenIds = await _db.DepartmentEntityScreens.Where(s => s.TenantId == _tenant.TenantId && s.DepartmentId == department.Id).Select(s => s.EntityScreenId).ToListAsync(ct);
        // Runs before Activate and SaveChangesAsync, so if validation throws, nothing is changed
        // or saved.
        await DepartmentConfigurationService.ValidateForWriteAsync(_db, _tenant.TenantId, department.TicketTypeId, department.EntryMode, entityScreenIds, ct);
        department.Activate();
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
