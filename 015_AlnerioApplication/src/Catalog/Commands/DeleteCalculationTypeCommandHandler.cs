/*
 * Deletes one calculation type belonging to the current tenant. It loads the row filtered by
 * tenant, refuses when any ticket calculation of that tenant still references it, then removes the
 * row and saves.
 */
namespace Alnerio.Application.Catalog.Commands;

using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

// The request record (settings:manage, audited) is declared in DeleteCalculationTypeCommand.cs.

public class DeleteCalculationTypeCommandHandler : IRequestHandler<DeleteCalculationTypeCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<DeleteCalculationTypeCommandHandler> _logger;

    public DeleteCalculationTypeCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<DeleteCalculationTypeCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<Unit> Handle(DeleteCalculationTypeCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Deleting calculation type {Id} for tenant {TenantId}", request.Id, _tenant.TenantId);

        // Matching on both Id and TenantId means an id owned by another tenant raises
        // NotFoundException just like a missing id.
        var item = await _db.CalculationTypes
            .FirstOrDefaultAsync(c => c.Id == request.Id && c.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(CalculationType), request.Id);

        // A single referencing ticket calculation is enough to block deletion with the
        // CALCULATION_TYPE_IN_USE error.
        var inUse = await _db.TicketCalculations.AnyAsync(tc => tc.CalculationTypeId == request.Id && tc.TenantId == _tenant.TenantId, ct);

        if (inUse)
            throw new DomainException("CALCULATION_TYPE_IN_USE", "Cannot delete calculation type because it is used in existing tickets.");

        // Both guards throw before any change is staged, so a refused delete leaves the context
        // untouched.
        _db.CalculationTypes.Remove(item);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Calculation type {Id} deleted", request.Id);

        return Unit.Value;
    }
}
