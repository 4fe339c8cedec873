using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Application.Settings.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Settings.Enums;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Settings.Commands;

/// <summary>
/// Creates a <see cref="Department"/>.
/// <para>
/// Validation happens up-front and fails fast on every input so the
/// client gets a structured reason:
/// <list type="bullet">
///   <item>The ticket type has to exist and belong to this tenant.</item>
///   <item>The numerator (if supplied) has to exist and belong to this tenant.</item>
///   <item>No other department of this tenant may use the same name.</item>
/// </list>
/// </para>
/// </summary>
public class CreateDepartmentCommandHandler : IRequestHandler<CreateDepartmentCommand, DepartmentDto>
{
    private readonly ICurrentTenantService   _tenant;
    private readonly ITenantDbContext        _db;
    private readonly ILogger<CreateDepartmentCommandHandler> _logger;

    public CreateDepartmentCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<CreateDepartmentCommandHandler> logger)
    {
        _tenant = tenant;
        _db     = db;
        _logger = logger;
    }

    public async Task<DepartmentDto> Handle(CreateDepartmentCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Creating department {Name} for tenant {TenantId}",
            request.NameEn, _tenant.TenantId);

        // Ticket type, entry mode and screen ids are checked before anything is added, so a failed
        // check leaves nothing pending for SaveChangesAsync; the returned ticket type also
        // supplies RequiresCustomer below.
        var ticketType = await DepartmentConfigurationService.ValidateForWriteAsync(
            _db, _tenant.TenantId, request.TicketTypeId, request.EntryMode,
            request.EntityScreenIds, ct);
        await EnsureNumeratorExistsAsync(_db, _tenant.TenantId, request.TicketNumeratorId, ct);

        // Only the lookup uses the trimmed names; Create receives the raw request values.
        var nameAr = request.NameAr.Trim();
        var nameEn = request.NameEn.Trim();
        // A match on either the Arabic or the English name counts as taken, compared
        // case-insensitively within this tenant only, so another tenant's identical name never
        // blocks creation.
        var nameTaken = await _db.Departments.AsNoTracking().AnyAsync(d =>
                d.TenantId == _tenant.TenantId &&
                (d.NameAr.ToLower() == nameAr.ToLower() || d.NameEn.ToLower() == nameEn.ToLower()), ct);
        if (nameTaken)
            throw new DomainException(
                "DEPARTMENT_NAME_TAKEN",
                "Another department already uses this name.");

        var department = Department.Create(
            tenantId:          _tenant.TenantId,
            nameAr:            request.NameAr,
            nameEn:            request.NameEn,
            color:             request.Color,
            icon:              request.Icon,
            ticketTypeId:      request.TicketTypeId,
            entryMode:         request.EntryMode,
            sortOrder:         request.SortOrder,
            // The department's RequiresCustomer mirrors its ticket
            // type — the ticket type is what knows whether a customer
            // is mandatory; the department just forwards the answer.
            ticketTypeRequiresCustomer: ticketType.RequiresCustomer,
            ticketNumeratorId: request.TicketNumeratorId);

        // The department must be added before the screen links are replaced, since those links
        // reference department.Id.
        _db.Departments.Add(department);

        // Wire up the entry screens for the chosen mode.
        await DepartmentScreenSelection.ReplaceAsync(
            _db, _tenant.TenantId, department.Id,
            request.EntryMode, request.EntityScreenIds, ct);

        // One save writes the department and its screen links together; if it throws, neither is
        // stored.
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Department {DepartmentId} created", department.Id);

        // Projection runs after the save so the result reflects the persisted row.
        return await DepartmentProjection.ProjectOneAsync(_db, _tenant.TenantId, department, ct);
    }

    /// <summary>
    /// A null numerator id means none was chosen and passes silently; a given id must exist under
    /// this tenant, or NUMERATOR_NOT_FOUND is thrown.
    /// </summary>
    internal static async Task EnsureNumeratorExistsAsync(
        ITenantDbContext db,
        Guid tenantId,
        Guid? numeratorId,
        CancellationToken ct)
    {
        if (numeratorId is not Guid id) return;
        var exists = await db.TicketNumerators
            .AnyAsync(n => n.Id == id && n.TenantId == tenantId, ct);
        if (!exists)
            throw new Domain.Common.DomainException(
                "NUMERATOR_NOT_FOUND",
                "The selected ticket numerator no longer exists.");
    }
}
