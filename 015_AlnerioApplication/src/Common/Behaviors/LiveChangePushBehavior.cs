using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Application.POS;
using Alnerio.Application.POS.Commands;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Queries;
using Alnerio.Application.Shifts.Commands;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Application.Settings.Behaviour;
using Alnerio.Mediation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Common.Behaviors;

/// <summary>
/// Pushes a fresh handler result to the user's other open screens once
/// a command has committed.
/// </summary>
/// <remarks>
/// <para>
/// Invalidating caches keeps the next read honest; this carries the
/// <em>result just produced</em> so a screen can update without a
/// round trip at all. It is deliberately <b>not</b> a change-capture
/// mechanism — no entity is scanned, no protocol built, no integration
/// event stream maintained. One push per action, carrying state that
/// already exists.
/// </para>
/// <para>
/// Runs after the command, so it never delays the operation being
/// done: the push is best-effort and a failure is logged, not raised.
/// </para>
/// </remarks>
public sealed class LiveChangePushBehavior<TRequest, TResponse>
    : IPipelineBehavior<TRequest, TResponse>
{
    private readonly IServiceProvider _services;
    private readonly ICurrentTenantService _tenant;
    private readonly ILogger<LiveChangePushBehavior<TRequest, TResponse>> _logger;

    public LiveChangePushBehavior(
        IServiceProvider services,
        ICurrentTenantService tenant,
        ILogger<LiveChangePushBehavior<TRequest, TResponse>> logger)
    {
        _services = services;
        _tenant = tenant;
        _logger = logger;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken ct)
    {
        // The handler runs first, so a push only follows a command that returned normally; an
        // exception from next skips the push entirely.
        var response = await next(ct);

        var change = Describe(request, response);
        // No push without a tenant, since the notification is addressed by tenant id.
        if (change is null || _tenant.TenantId == Guid.Empty)
            return response;

        try
        {
            // Resolved per call and optional, so the behavior still works where no notification
            // service is registered.
            var notifications = _services.GetService<IUserNotificationService>();
            if (notifications is not null)
                await notifications.SendLiveChangeAsync(_tenant.TenantId, change, ct);
        }
        catch (Exception ex)
        {
            // The command already committed — a missed push must never
            // undo it or surface as a failure to the caller. The
            // screens catch up on their own clocks.
            _logger.LogWarning(
                ex,
                "Live change push ({Area}) failed after {Request}; the screens refresh on their own clocks",
                change.Area,
                typeof(TRequest).Name);
        }

        return response;
    }

    /// <summary>
    /// Echo prevention, taken from the calling connection alone.
    /// </summary>
    /// <remarks>
    /// The connection that triggered the change is stamped as the origin
    /// here, so it can recognise its own echo.
    /// </remarks>
    private string? Origin => _services.GetService<IRequestOrigin>()?.HubConnectionId;

    /// <summary>
    /// Returns null for anything that should not be pushed; the order of cases matters because the
    /// response-type checks match any request.
    /// </summary>
    private LiveChangeNotification? Describe(TRequest request, TResponse response)
    {
        var userId = _tenant.UserId;
        var terminalId = _tenant.TerminalId;

        switch (request)
        {
            // A read changes nothing.
            case GetTicketQuery:
                return null;

            // Open and save return the whole ticket.
            case var _ when response is TicketDto ticket:
                return new LiveChangeNotification(
                    "ticket", ticket.BranchId, ticket.Id, userId, terminalId,
                    OpenTicketStates.Contains(ticket.State), Origin);

            // A split is reported against the source ticket only.
            case var _ when response is SplitTicketResult split:
                return new LiveChangeNotification(
                    "ticket", split.Source.BranchId, split.Source.Id,
                    userId, terminalId, null, Origin);

            // Only open and close are matched, and only when they return a shift; other shift
            // commands fall through to null.
            case OpenShiftCommand or CloseShiftCommand when response is ShiftDto shift:
                return new LiveChangeNotification(
                    "shift", shift.BranchId, null, userId, terminalId, null, Origin);

            case SetTillBehaviourSettingsCommand:
                return new LiveChangeNotification(
                    "tillBehaviour", null, null, userId, terminalId, null, Origin);

            default:
                return null;
        }
    }
}
