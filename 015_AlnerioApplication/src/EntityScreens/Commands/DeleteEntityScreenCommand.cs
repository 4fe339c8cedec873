/*
 * Deletes one of the tenant's screens. The command demands the "entities:manage" permission and is
 * marked auditable. The handler loads the screen within the tenant, detaches references to it,
 * then removes it and saves.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.Services;
using Alnerio.Domain.Entities.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.EntityScreens.Commands;

public record DeleteEntityScreenCommand(Guid ScreenId) : IRequest, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "entities:manage";
}

public class DeleteEntityScreenCommandHandler(
    ICurrentTenantService tenant, ITenantDbContext db, ILogger<DeleteEntityScreenCommandHandler> logger)
    : IRequestHandler<DeleteEntityScreenCommand>
{
    public async Task Handle(DeleteEntityScreenCommand request, CancellationToken ct)
    {
        logger.LogInformation("Deleting entity screen {ScreenId} for tenant {TenantId}",
            request.ScreenId, tenant.TenantId);

        // A screen that is missing or owned by another tenant throws here, before any detaching
        // happens.
        var entity = await db.EntityScreens
            .FirstOrDefaultAsync(s => s.Id == request.ScreenId && s.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(EntityScreen), request.ScreenId);

        // Detach every reference to the screen before the row goes.
        await DepartmentConfigurationService.DetachEntityScreenAsync(db, tenant.TenantId, request.ScreenId, ct);

        // Remove only marks the row; the delete is issued by SaveChangesAsync below.
        db.EntityScreens.Remove(entity);
        await db.SaveChangesAsync(ct);

        logger.LogInformation("Entity screen {ScreenId} deleted", request.ScreenId);
    }
}
