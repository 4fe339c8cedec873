using Alnerio.Application.Automation.Events;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.Commands;

/// <summary>
/// Publishes a <see cref="ManualTriggerEvent"/> for the given command key. Tenant, branch and
/// user are taken from the tenant context, never from request input, so a crafted payload
/// can't fire another tenant's behaviour.
/// </summary>
public record TriggerManualCommand(string CommandKey, Guid? TicketId)
    : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public class TriggerManualCommandHandler : IRequestHandler<TriggerManualCommand, Unit>
{
    private readonly IPublisher _publisher;
    private readonly ICurrentTenantService _tenant;

    public TriggerManualCommandHandler(IPublisher publisher, ICurrentTenantService tenant)
    {
        _publisher = publisher;
        _tenant = tenant;
    }

    public async Task<Unit> Handle(TriggerManualCommand request, CancellationToken ct)
    {
        // Blank or whitespace keys are rejected before anything is published; accepted keys are
        // trimmed, so " a " and "a" fire the same command.
        if (string.IsNullOrWhiteSpace(request.CommandKey))
            throw new DomainException("COMMAND_KEY_REQUIRED", "Automation command key is required.");

        await _publisher.Publish(
            new ManualTriggerEvent(_tenant.TenantId, _tenant.BranchId ?? Guid.Empty, _tenant.UserId,
                request.CommandKey.Trim(), request.TicketId), ct);
        return Unit.Value;
    }
}
