using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Start a metered play consumer timer on a ticket for the given product.
/// </summary>
public record StartTimerCommand(
    Guid TicketId,
    Guid ProductId,
    // Optional explicit consumer-entity id. Null/omitted = the server chooses one.
    Guid? EntityId = null,
    // Optional client idempotency key.
    string? IdempotencyKey = null) : IRequest<TicketDto>, IRequirePermission, IAuditableCommand, ISaleLineAddingCommand
{
    /// <summary>
    /// Unlike stop, starting has no cashier alternative.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}

/// <summary>
/// Stop an open consumer timer.
/// </summary>
public record StopTimerCommand(
    Guid TicketId,
    // The per-consumer timer id.
    Guid TimerId) : IRequest<TicketDto>, IRequireAnyPermission, IAuditableCommand
{
    /// <summary>
    /// IRequireAnyPermission must extend IRequirePermission, since this explicit member compiles
    /// with only IRequireAnyPermission listed, so a single permission is still required here
    /// alongside the any-of list below.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:create_ticket";

    // Stopping a consumer timer is available to the floor manager AND the cashier.
    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions =>
    [
        "pos:create_ticket", // floor manager unlock path
        "pos:receive_payment", // cashier path (can stop timers during settlement)
    ];

    /// <summary>
    /// Client-detected clock-skew flag (the device clock moved backward).
    /// Default <c>false</c>.
    /// </summary>
    public bool ClockSkew { get; set; }
}

/// <summary>
/// Switch a timer to another product. ProductId is the new product.
/// </summary>
public record SwitchTimerCommand(
    Guid TicketId,
    // The per-consumer timer id, matching StopTimerCommand.
    Guid TimerId,
    Guid ProductId) : IRequest<TicketDto>, IRequirePermission, IAuditableCommand, ISaleLineAddingCommand
{
    /// <summary>
    /// Switching is marked as adding a sale line, like starting, and needs the same single
    /// permission; unlike stop, there is no cashier path.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:create_ticket";

    // Client-detected clock-skew flag (the device clock moved backward).
    public bool ClockSkew { get; set; }
}

/// <summary>
/// Cancel a running timer.
/// </summary>
public record CancelTimerCommand(
    Guid TicketId,
    // The per-consumer timer id, matching StopTimerCommand.
    Guid TimerId,
    string Reason) : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Cancelling needs the void permission rather than the create permission used by start, stop
    /// and switch, so a user who can run timers cannot necessarily cancel them.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:void_order";
}
