using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Domain.Common.Entities;
using Alnerio.Infrastructure.Persistence;

namespace Alnerio.Infrastructure.Services;

/// <summary>
/// The SignalR-backed user notification push. Single-user messages go to the
/// user's group for the current tenant; entity, ticket, availability, receipt
/// and live-change messages go to the tenant group.
/// </summary>
public class UserNotificationService<THub> : IUserNotificationService
    where THub : Hub<INotificationHubClient>
{
    private readonly IHubContext<THub, INotificationHubClient> _hubContext;
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenantService;
    private readonly ILogger<UserNotificationService<THub>> _logger;
    /// <summary>
    /// Optional: without a request origin, tenant-wide messages also reach the connection that
    /// caused them.
    /// </summary>
    private readonly IRequestOrigin? _origin;

    public UserNotificationService(
        IHubContext<THub, INotificationHubClient> hubContext,
        ITenantDbContext db,
        ICurrentTenantService tenantService,
        ILogger<UserNotificationService<THub>> logger,
        IRequestOrigin? origin = null)
    {
        _hubContext = hubContext;
        _db = db;
        _tenantService = tenantService;
        _logger = logger;
        _origin = origin;
    }

    /// <summary>
    /// True only when saving a notification row itself triggers a live push; then the direct push
    /// below must be skipped to avoid a double delivery.
    /// </summary>
    private bool pushedOnSave
        => _db is DbContext context && NotificationPushes.AreAttached(context);

    /// <summary>
    /// Persists first (best-effort), then pushes live. When the stored row
    /// carries no live push of its own, it delivers the live push itself.
    /// </summary>
    public async Task SendToUserAsync(
        Guid userId,
        UserNotification notification,
        CancellationToken ct)
    {
        var stored = false;
        try
        {
            // An empty tenant id means no tenant is resolved; nothing is stored and, by the check
            // below, nothing is pushed either.
            if (_tenantService.TenantId != Guid.Empty)
            {
                var entry = Notification.Create(
                    _tenantService.TenantId,
                    userId,
                    notification.Message,
                    notification.Severity,
                    notification.RuleName);
                _db.Notifications.Add(entry);
                await _db.SaveChangesAsync(ct);
                // Set only after a successful save, so a failed save always falls through to the
                // direct push.
                stored = pushedOnSave;
            }
        }
        catch (Exception ex)
        {
            // Persistence failure is swallowed so the live push still happens; note the failed
            // entry may remain tracked in the context.
            _logger.LogWarning(ex, "Failed to persist notification for user {UserId}", userId);
        }

        // No live push from a stored row — or none at all when it could not be
        // persisted → the direct push is the live push (never both).
        if (!stored && _tenantService.TenantId != Guid.Empty)
        {
            await _hubContext.Clients
                .Group(NotificationGroups.User(_tenantService.TenantId, userId))
                .ReceiveMessage(notification);
        }
    }

    /// <summary>
    /// Entity, ticket and receipt messages go to the whole tenant group, including the originating
    /// connection.
    /// </summary>
    public async Task SendEntityStateChangedAsync(
        Guid tenantId,
        EntityStateChangedNotification notification,
        CancellationToken ct)
    {
        await _hubContext.Clients
            .Group($"tenant:{tenantId}")
            .EntityStateChanged(notification);
    }

    public async Task SendTicketStatusChangedAsync(
        Guid tenantId,
        TicketStatusChangedNotification notification,
        CancellationToken ct)
    {
        await _hubContext.Clients
            .Group($"tenant:{tenantId}")
            .TicketStatusChanged(notification);
    }

    /// <summary>
    /// Availability and live changes skip the originating socket, since that client already applied
    /// the change locally.
    /// </summary>
    public async Task SendDailyAvailabilityChangedAsync(
        Guid tenantId,
        DailyAvailabilityChangedNotification notification,
        CancellationToken ct)
    {
        await TenantExceptOrigin(tenantId).DailyAvailabilityChanged(notification);
    }

    public async Task SendReceiptIssuedAsync(
        Guid tenantId,
        ReceiptIssuedNotification notification,
        CancellationToken ct)
    {
        await _hubContext.Clients
            .Group($"tenant:{tenantId}")
            .ReceiptIssued(notification);
    }

    public async Task SendLiveChangeAsync(
        Guid tenantId,
        LiveChangeNotification notification,
        CancellationToken ct)
    {
        await TenantExceptOrigin(tenantId).LiveChange(notification);
    }

    /// <summary>
    /// The tenant group minus the requesting socket when the request carries a
    /// hub connection id; the plain tenant group otherwise.
    /// </summary>
    private INotificationHubClient TenantExceptOrigin(Guid tenantId)
    {
        var connectionId = _origin?.HubConnectionId;
        return connectionId is null
            ? _hubContext.Clients.Group($"tenant:{tenantId}")
            : _hubContext.Clients.GroupExcept($"tenant:{tenantId}", connectionId);
    }
}
