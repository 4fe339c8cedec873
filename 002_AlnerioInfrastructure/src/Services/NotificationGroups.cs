namespace Alnerio.Infrastructure.Services;

/// <summary>
/// SignalR group names of the notification hub, in the form of the terminal and KDS groups
/// (<c>terminal:{tenantId}:{terminalId}</c>, <c>kds:{tenantId}:{stationId}</c>).
/// </summary>
public static class NotificationGroups
{
    /// <summary>One user's notifications within one tenant.</summary>
    public static string User(Guid tenantId, Guid userId) => $"user:{tenantId}:{userId}";
}
