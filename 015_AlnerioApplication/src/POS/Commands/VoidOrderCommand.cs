/*
 * Handles voiding an order line on a ticket and returns the ticket DTO. Handle runs the attempt
 * through DailyAvailabilityRetry. It gives each run a fresh AvailabilityPending collector and
 * publishes that collector once, after the run finishes. A best-effort helper queues a kitchen
 * slip for the voided line through PrintDocumentExecutor. It saves only when a job was produced
 * and logs any failure other than cancellation.
 */
using Alnerio.Application.Catalog.DailyAvailability;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.KDS.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Mapping;
using Alnerio.Application.POS.Services;
using Alnerio.Application.Printing.Documents;
using Alnerio.Application.Printing.Interfaces;
using Alnerio.Domain.KDS.Entities;
using Alnerio.Domain.KDS.Enums;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

public record VoidOrderCommand(Guid TicketId, Guid OrderLineId, string Reason)
    : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "pos:void_order";
}

public partial class VoidOrderCommandHandler : IRequestHandler<VoidOrderCommand, TicketDto>
{
    private readonly ITenantDbContext _db;
    private readonly AutoTaxService _autoTaxService;
    private readonly ICurrentTenantService _tenant;
    /// <summary>
    /// Used to resolve printing services at call time, so the handler can still be built when no
    /// print service is registered.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly DailyAvailabilityLedger _availability;
    private readonly IPublisher _publisher;
    private readonly ILogger<VoidOrderCommandHandler> _logger;

    public VoidOrderCommandHandler(
        ITenantDbContext db,
        AutoTaxService autoTaxService,
        ICurrentTenantService tenant,
        IServiceProvider serviceProvider,
        DailyAvailabilityLedger availability,
        IPublisher publisher,
        ILogger<VoidOrderCommandHandler> logger)
    {
        _db = db;
        _autoTaxService = autoTaxService;
        _tenant = tenant;
        _serviceProvider = serviceProvider;
        _availability = availability;
        _publisher = publisher;
        _logger = logger;
    }

    public async Task<TicketDto> Handle(VoidOrderCommand request, CancellationToken ct)
    {
        var pending = new AvailabilityPending();
        var result = await DailyAvailabilityRetry.RunAsync(_db, _logger, () =>
        {
            // Each time the delegate runs, pending is replaced, so only the collector from the
            // last run reaches PublishAsync.
            pending = new AvailabilityPending();
            return AttemptAsync(request, pending, ct);
        });

        // Runs only after RunAsync returns. If it throws, the exception propagates and nothing is
        // published.
        await _availability.PublishAsync(pending, ct);
        return result;
    }

    // Best-effort, so a printing outage can never fail the void.
    private async Task PrintKitchenVoidSlipAsync(Guid ticketId, Guid orderLineId, CancellationToken ct)
    {
        // GetService returns null for an unregistered service, and in that case the slip is
        // silently skipped.
        var printNotificationService = _serviceProvider.GetService<IPrintNotificationService>();
        if (printNotificationService == null)
        {
            return;
        }

        try
        {
            var executor = new PrintDocumentExecutor(_db, printNotificationService,
                _serviceProvider.GetService<Alnerio.Application.Devices.Services.IDeviceHostRegistry>(), _logger);
            var outcome = await executor.ExecuteAsync(
                new PrintDocumentRequest(_tenant.TenantId, ticketId, _tenant.UserId, _tenant.TerminalId,
                    null, "kitchen-slip", false, [orderLineId], false, false, null, true),
                ct);
            // Saving only when jobs were produced avoids an extra SaveChangesAsync round trip when
            // nothing was queued.
            if (outcome.Jobs.Count > 0)
            {
                await _db.SaveChangesAsync(ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Kitchen void slip for order line {OrderLineId} on ticket {TicketId} was not queued", orderLineId, ticketId);
        }
    }
}
