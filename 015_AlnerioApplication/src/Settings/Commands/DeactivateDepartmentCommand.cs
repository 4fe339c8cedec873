/*
 * Deactivates one department of the current tenant by id. The command carries a fixed permission
 * string and is marked auditable. The handler does no work of its own: it passes the database
 * context, the tenant id and the department id to DepartmentConfigurationService.DeactivateAsync
 * and returns Unit.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.Services;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.Commands;

public record DeactivateDepartmentCommand(Guid Id)
    : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Implemented explicitly, so the permission is visible only through the IRequirePermission
    /// interface.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}

public class DeactivateDepartmentCommandHandler : IRequestHandler<DeactivateDepartmentCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public DeactivateDepartmentCommandHandler(
        ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<Unit> Handle(DeactivateDepartmentCommand request, CancellationToken ct)
    {
        await DepartmentConfigurationService.DeactivateAsync(_db, _tenant.TenantId, request.Id, ct);
        return Unit.Value;
    }
}
