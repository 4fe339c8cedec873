/*
 * Makes one department the current tenant's default by passing the tenant id and the requested id
 * to DepartmentConfigurationService.SetDefaultAsync, then logs the change.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.Services;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Settings.Commands;

public record SetDefaultDepartmentCommand(Guid Id) : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}

public class SetDefaultDepartmentCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<SetDefaultDepartmentCommandHandler> logger)
    : IRequestHandler<SetDefaultDepartmentCommand, Unit>
{
    public async Task<Unit> Handle(SetDefaultDepartmentCommand request, CancellationToken ct)
    {
        // Unlike the reorder handlers, no SaveChangesAsync call follows here.
        await DepartmentConfigurationService.SetDefaultAsync(db, tenant.TenantId, request.Id, ct);

        // This runs only if SetDefaultAsync completes without throwing, so a failed change is
        // never logged as done.
        logger.LogInformation(
            "Department {Id} set as default for tenant {TenantId}", request.Id, tenant.TenantId);

        return Unit.Value;
    }
}
