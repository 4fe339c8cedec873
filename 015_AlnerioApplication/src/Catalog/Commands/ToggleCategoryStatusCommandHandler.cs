/*
 * Flips a tenant's category between active and inactive. It loads the category matching both the
 * requested id and the current tenant, calls Deactivate or Activate depending on IsActive, saves,
 * then logs the new status. Because the tenant filter is part of the lookup, an id belonging to
 * another tenant gets the same NotFoundException as a missing one.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

/// <summary>
/// Handles the <see cref="ToggleCategoryStatusCommand"/>.
/// </summary>
public class ToggleCategoryStatusCommandHandler
    : IRequestHandler<ToggleCategoryStatusCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ToggleCategoryStatusCommandHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="ToggleCategoryStatusCommandHandler"/> class.
    /// </summary>
    /// <param name="tenant">The current tenant service.</param>
    /// <param name="db">The tenant database context.</param>
    /// <param name="logger">The logger instance.</param>
    public ToggleCategoryStatusCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<ToggleCategoryStatusCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Unit> Handle(ToggleCategoryStatusCommand request, CancellationToken ct)
    {
        // When no row matches, the throw happens before any change, so nothing is saved.
        var entity = await _db.Categories
            .FirstOrDefaultAsync(c => c.Id == request.Id && c.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Category), request.Id);

        if (entity.IsActive)
        {
            entity.Deactivate();
        }
        else
        {
            entity.Activate();
        }

        // Logging comes after this save, so a failed save logs nothing.
        await _db.SaveChangesAsync(ct);

        // IsActive is read after the toggle, so a category that started active logs "Inactive".
        _logger.LogInformation(
            "Category {CategoryId} toggled to {Status}",
            request.Id, entity.IsActive ? "Active" : "Inactive");

        return Unit.Value;
    }
}
