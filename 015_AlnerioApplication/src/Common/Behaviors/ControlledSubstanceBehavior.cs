/*
 * Runs after inventory-item commands and, if any targeted item in the current tenant is flagged as
 * a controlled substance, writes a warning log entry and one notification per active Admin
 * profile. The request's item ids are gathered first, the inner handler runs, and only then are
 * the tenant service and database context resolved and queried. Any failure while checking or
 * alerting is logged and swallowed, so the handler's response is always returned unchanged.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Notification = Alnerio.Domain.Common.Entities.Notification;

namespace Alnerio.Application.Common.Behaviors;

/// <summary>
/// Logs a warning and notifies every active Admin when a command targets a
/// Controlled-Substance inventory item, so the operation leaves a durable record.
/// Silent for non-CS items (one indexed lookup per mutation otherwise).
/// </summary>
public class ControlledSubstanceBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private const string AlertSource = "ControlledSubstance";
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ControlledSubstanceBehavior<TRequest, TResponse>> _logger;

    public ControlledSubstanceBehavior(
        IServiceProvider serviceProvider,
        ILogger<ControlledSubstanceBehavior<TRequest, TResponse>> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken ct)
    {
        var itemIds = request switch
        {
            IInventoryItemCommand one => new List<Guid> { one.InventoryItemId },
            IInventoryItemsCommand many => many.InventoryItemIds.ToList(),
            _ => null,
        };

        // Requests that are neither item command interface, or that carry an empty id list, skip
        // every lookup.
        if (itemIds is not { Count: > 0 })
            return await next();

        // The handler runs before the check, so only completed commands raise alerts; if it
        // throws, the exception propagates and nothing is logged or notified.
        var response = await next();

        try
        {
            var tenant = _serviceProvider.GetRequiredService<ICurrentTenantService>();
            var db = _serviceProvider.GetRequiredService<ITenantDbContext>();
            // One existence query covers all ids; the tenant condition keeps items of other
            // tenants from matching.
            var involvesCs = await db.InventoryItems
                .AsNoTracking()
                .AnyAsync(i => itemIds.Contains(i.Id) && i.TenantId == tenant.TenantId && i.IsControlledSubstance, ct);

            if (involvesCs)
            {
                // All ids go into the single ItemId placeholder, joined with commas, e.g. two ids
                // become "id1,id2".
                _logger.LogWarning(
                    "Controlled substance operation: {Command} on item {ItemId} by user {UserId}",
                    typeof(TRequest).Name,
                    string.Join(",", itemIds),
                    tenant.UserId);

                var action = typeof(TRequest).Name;
                // Admin roles are matched by name, and their ids feed the profile query below.
                var adminRoleIds = await db.Roles
                    .AsNoTracking()
                    .Where(r => r.Name == "Admin")
                    .Select(r => r.Id)
                    .ToListAsync(ct);

                var recipients = await db.UserProfiles
                    .AsNoTracking()
                    .Where(up => up.RoleId != null
                        && adminRoleIds.Contains(up.RoleId.Value)
                        && up.IsActive)
                    .Select(up => up.Id)
                    .ToListAsync(ct);

                var notificationMessage = LocalizedNotification.Encode(
                    "controlledSubstance", new Dictionary<string, object?> { ["action"] = action });

                // With no matching recipients nothing is added, yet SaveChangesAsync below still
                // runs.
                foreach (var recipientId in recipients)
                {
                    db.Notifications.Add(Notification.Create(
                        tenant.TenantId,
                        recipientId,
                        notificationMessage,
                        "warning",
                        AlertSource));
                }

                await db.SaveChangesAsync(ct);
            }
        }
        catch (Exception ex)
        {
            // Never fail the main operation because the extra alert could not be written.
            _logger.LogError(ex, "Failed to log controlled substance audit for {Command}", typeof(TRequest).Name);
        }

        return response;
    }
}
