/*
 * Handles payment method deletion as a soft delete scoped to the current tenant. The row is
 * fetched by id and tenant, then deactivated and saved rather than removed. A log entry is written
 * before and after the change.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Settings.Commands;

/// <summary>
/// Soft-deletes a payment method by forcing it into the inactive state.
/// Mirrors <see cref="DeactivateTicketTypeCommandHandler"/>.
/// </summary>
public class DeletePaymentMethodCommandHandler : IRequestHandler<DeletePaymentMethodCommand>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<DeletePaymentMethodCommandHandler> _logger;

    public DeletePaymentMethodCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<DeletePaymentMethodCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<Unit> Handle(DeletePaymentMethodCommand request, CancellationToken ct)
    {
        // This is logged before the lookup, so a request that ends in NotFoundException still
        // leaves a record of the attempt.
        _logger.LogInformation(
            "Soft-deleting payment method {PaymentMethodId} for tenant {TenantId}",
            request.Id, _tenant.TenantId);

        // Unlike ticket type deactivation, no usage check runs here. A row owned by another tenant
        // is reported as not found.
        var paymentMethod = await _db.PaymentMethods
            .FirstOrDefaultAsync(p => p.Id == request.Id && p.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(PaymentMethod), request.Id);

        paymentMethod.Deactivate();
        await _db.SaveChangesAsync(ct);

        // This is written only after SaveChangesAsync returns, so it confirms that the change was
        // persisted.
        _logger.LogInformation("Payment method {PaymentMethodId} soft-deleted", paymentMethod.Id);
        return Unit.Value;
    }
}
