using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.Commands;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

/// <summary>
/// Handles the <see cref="ToggleCalculationTypeStatusCommand"/> to activate or deactivate a calculation type.
/// </summary>
public class ToggleCalculationTypeStatusCommandHandler
    : IRequestHandler<ToggleCalculationTypeStatusCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ToggleCalculationTypeStatusCommandHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="ToggleCalculationTypeStatusCommandHandler"/> class.
    /// </summary>
    /// <param name="tenant">The current tenant service.</param>
    /// <param name="db">The tenant database context.</param>
    /// <param name="logger">The logger instance.</param>
    public ToggleCalculationTypeStatusCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<ToggleCalculationTypeStatusCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Unit> Handle(ToggleCalculationTypeStatusCommand request, CancellationToken ct)
    {
        // The tenant filter makes an item owned by another tenant look the same as a missing one,
        // so the caller gets NotFoundException rather than a hint that the id exists.
        var entity = await _db.CalculationTypes
            .FirstOrDefaultAsync(c => c.Id == request.Id && c.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(CalculationType), request.Id);

        // The new state is read from the loaded entity, so two concurrent toggles can both flip
        // from the same starting value.
        if (entity.IsActive)
        {
            entity.Deactivate();
        }
        else
        {
            entity.Activate();
        }

        // Nothing is persisted until here; if saving fails or is cancelled, the entity change
        // stays only in this context and nothing is logged.
        await _db.SaveChangesAsync(ct);

        // Status is read after Deactivate or Activate, so the log shows the state just saved.
        _logger.LogInformation(
            "CalculationType {Id} toggled to {Status}",
            request.Id, entity.IsActive ? "Active" : "Inactive");

        return Unit.Value;
    }
}
