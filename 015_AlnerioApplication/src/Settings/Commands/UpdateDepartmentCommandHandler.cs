/*
 * Applies an update to one of the current tenant's departments. It loads the department, then
 * checks the ticket-type configuration, name uniqueness and numerator before changing anything.
 * Next it applies the new values and screen selection, saves, and returns a projected DTO.
 */
using FluentValidation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Application.Settings.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Settings.Commands;

public class UpdateDepartmentCommandHandler : IRequestHandler<UpdateDepartmentCommand, DepartmentDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<UpdateDepartmentCommandHandler> _logger;

    public UpdateDepartmentCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<UpdateDepartmentCommandHandler> logger)
        => (_tenant, _db, _logger) = (tenant, db, logger);

    public async Task<DepartmentDto> Handle(UpdateDepartmentCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Updating department {DepartmentId} for tenant {TenantId}", request.Id, _tenant.TenantId);

        // The filter uses TenantId as well as Id, so an id that belongs to another tenant throws
        // NotFoundException, the same as an id that does not exist.
        var department = await _db.Departments.FirstOrDefaultAsync(
            d => d.Id == request.Id && d.TenantId == _tenant.TenantId,
            ct)
            ?? throw new NotFoundException(nameof(Department), request.Id);

        // Validate shared configuration before mutating anything.
        var ticketType = await DepartmentConfigurationService.ValidateForWriteAsync(
            _db, _tenant.TenantId, request.TicketTypeId, request.EntryMode, request.EntityScreenIds, ct);

        // Only the trimmed names go into the uniqueness query, lowered on both sides. For example,
        // " Sales " is compared as "sales" and matches a stored "SALES".
        var nameAr = request.NameAr.Trim();
        var nameEn = request.NameEn.Trim();

        // Case-insensitive name uniqueness in either language, excluding this department itself.
        var nameTaken = await _db.Departments.AsNoTracking().AnyAsync(
            d => d.TenantId == _tenant.TenantId
                 && d.Id != request.Id
                 && (d.NameAr.ToLower() == nameAr.ToLower()
                     || d.NameEn.ToLower() == nameEn.ToLower()),
            ct);

        if (nameTaken)
            throw new DomainException("DEPARTMENT_NAME_TAKEN", "Another department already uses this name.");

        // The numerator check reuses the create handler's helper and runs before the entity is
        // mutated.
        await CreateDepartmentCommandHandler.EnsureNumeratorExistsAsync(
            _db, _tenant.TenantId, request.TicketNumeratorId, ct);

        // ticketType is the value returned by the validation call above. Its RequiresCustomer flag
        // is passed into the entity here.
        department.Update(
            request.NameAr,
            request.NameEn,
            request.Color,
            request.Icon,
            request.TicketTypeId,
            request.EntryMode,
            request.SortOrder,
            ticketType.RequiresCustomer);

        department.SetNumerator(request.TicketNumeratorId);

        await DepartmentScreenSelection.ReplaceAsync(
            _db, _tenant.TenantId, department.Id, request.EntryMode, request.EntityScreenIds, ct);

        // SaveChangesAsync is called once, after Update, SetNumerator and ReplaceAsync have all
        // run.
        await _db.SaveChangesAsync(ct);

        // The DTO is built from the saved entity through the shared projection, not echoed from
        // the request.
        return await DepartmentProjection.ProjectOneAsync(_db, _tenant.TenantId, department, ct);
    }
}
