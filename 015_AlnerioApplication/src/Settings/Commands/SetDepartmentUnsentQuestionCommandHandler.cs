/*
 * Looks up one department by id within the current tenant, sets its confirm-unsent-before-pay flag
 * from the command, saves it, and returns the department projected to a DepartmentDto. The same
 * tenant id scopes both the lookup and the projection.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Application.Settings.Services;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Commands;

/// <summary>
/// Toggles the per-department "ask before save when there are unsent attributes"
/// flag.
/// </summary>
public class SetDepartmentUnsentQuestionCommandHandler
    : IRequestHandler<SetDepartmentUnsentQuestionCommand, DepartmentDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;

    public SetDepartmentUnsentQuestionCommandHandler(
        ITenantDbContext db, ICurrentTenantService tenant)
    {
        _db = db;
        _tenant = tenant;
    }

    public async Task<DepartmentDto> Handle(
        SetDepartmentUnsentQuestionCommand request, CancellationToken ct)
    {
        // Matching on TenantId as well as Id means a department that belongs to another tenant is
        // reported as not found.
        var dept = await _db.Departments.FirstOrDefaultAsync(
            d => d.Id == request.DepartmentId && d.TenantId == _tenant.TenantId,
            cancellationToken: ct);
        if (dept is null)
            throw new NotFoundException(nameof(Department), request.DepartmentId);

        dept.SetConfirmUnsentBeforePay(request.ConfirmUnsentBeforePay);
        // Saving before projecting means a failed save throws, and no DTO is returned.
        await _db.SaveChangesAsync(ct);

        return await DepartmentProjection.ProjectOneAsync(
            _db, _tenant.TenantId, dept, ct);
    }
}
