using Alnerio.Application.Common.Attributes;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Patch;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.POS;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Updates customer and delivery details on an existing ticket.
/// Used by the POS app for pre-payment adjustments (swap customer, correct
/// address, reschedule) before the ticket is closed.
///
/// All fields are independent — callers can update any subset in one round-trip.
/// Passing a field as <see cref="Patch{T}.Unset"/> leaves that field untouched.
/// Passing <see cref="CustomerId"/> as
/// <see cref="Patch{T}.Has(T)">Patch.Has(null)</see> unlinks the customer.
/// </summary>
public record SetTicketDetailsCommand(
    Guid TicketId,
    Patch<Guid?> CustomerId,
    Patch<string?> CustomerName,
    Patch<DateTimeOffset?> ScheduledAt,
    [property: AuditRedact("***REDACTED***")] Patch<string?> DeliveryAddress)
    : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    string? IRequirePermission.RequiredPermission => "pos:create_ticket";
}

public class SetTicketDetailsCommandHandler : IRequestHandler<SetTicketDetailsCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ITicketRepository _ticketRepository;
    private readonly ILogger<SetTicketDetailsCommandHandler> _logger;

    public SetTicketDetailsCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ITicketRepository ticketRepository,
        ILogger<SetTicketDetailsCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _ticketRepository = ticketRepository;
        _logger = logger;
    }

    public async Task<Unit> Handle(SetTicketDetailsCommand request, CancellationToken ct)
    {
        // GetByIdAsync tracks the entity so pending changes are saved automatically.
        var ticket = await _ticketRepository.GetByIdAsync(request.TicketId, ct)
            ?? throw new NotFoundException("Ticket", request.TicketId);

        // Only touch customer fields when the caller sent at least one of them.
        // CustomerId and CustomerName are semantically linked — the domain never
        // allows a name without an ID, so we must never clear one without the other.
        if (request.CustomerId.HasValue)
        {
            // A new ID without a new name takes that customer's name; the same ID keeps the
            // current name.
            if (request.CustomerId.Value is { } guid)
                ticket.LinkCustomer(guid, request.CustomerName.HasValue
                    ? request.CustomerName.Value ?? string.Empty
                    : guid == ticket.CustomerId ? ticket.CustomerName ?? string.Empty
                    : (await TicketCustomerLink.ResolveAsync(_db, guid, ct)).Name);
            else
                ticket.UnlinkCustomer();
        }
        else if (request.CustomerName.HasValue && ticket.CustomerId is not null)
        {
            // Renaming only — no ID change, keep the existing link.
            ticket.LinkCustomer(ticket.CustomerId.Value, request.CustomerName.Value ?? string.Empty);
        }

        if (request.ScheduledAt.HasValue)
            ticket.SetScheduledAt(request.ScheduledAt.Value!);

        if (request.DeliveryAddress.HasValue)
            ticket.SetDeliveryAddress(request.DeliveryAddress.Value);

        // Every change from the patches is saved in this one call, so a failure saves none of
        // them.
        await _db.SaveChangesAsync(ct);

        // The address may be personal data, so the log records only the ticket and user and none
        // of the values.
        _logger.LogInformation("Ticket {TicketId} details updated by user {UserId}",
            request.TicketId, _tenant.UserId);

        return Unit.Value;
    }
}
