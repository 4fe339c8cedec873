/*
 * Turns a rule event about a POS order line into a kitchen display entry, and does nothing unless
 * the tenant's KitchenDisplay flag is on and the order line is still live. If a KDS line already
 * exists for the order line, only its quantity is refreshed and connected clients are notified.
 * Otherwise a station is chosen by product routing, then category routing, then the branch
 * default. The line is then appended to the newest open KDS ticket for the same POS ticket at that
 * station, or a new KDS ticket is created. Notifications are sent only after saving, and their
 * failures are logged but never rethrown.
 */
using System.Linq.Expressions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Application.KDS.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.KDS.Entities;
using Alnerio.Domain.KDS.Enums;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.POS.Enums;
using Alnerio.Domain.Settings.Entities;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Alnerio.Application.Automation.Actions;

/// <summary>
/// Handles the "SendToKds" action type — sends a ticket line to a kitchen/bar station.
/// Does nothing unless the Kitchen Display feature is enabled for the tenant.
/// </summary>
public class SendToKdsActionHandler : IRuleActionHandler
{
    public string ActionType => "SendToKds";
    public ActionExecutionMode ExecutionMode => ActionExecutionMode.FireAndForget;

    public async Task ExecuteAsync(RuleActionContext context, CancellationToken ct)
    {
        var ticketId = (Guid)context.Event.Properties["ticket.id"];
        var orderLineId = (Guid)context.Event.Properties["orderLine.id"];
        var tenantId = context.Event.TenantId;
        var branchId = context.Event.BranchId;
        var userId = context.Event.UserId;

        // Fetch tenant DbContext so we can check if KDS is enabled
        var tenantDb = context.Services.GetRequiredService<ITenantDbContext>();

        // When no flag row matches, FirstOrDefaultAsync yields false for a bool, so a missing flag
        // counts as disabled. If several rows match, the one taken is whichever the database
        // returns first.
        var kdsEnabled = await tenantDb.FeatureFlags.AsNoTracking()
            .Where(f => f.FeatureName == "KitchenDisplay")
            .Select(f => f.IsEnabled)
            .FirstOrDefaultAsync(ct);

        if (!kdsEnabled)
        {
            context.Logger.LogDebug(
                "KitchenDisplay feature flag is not enabled for tenant {TenantId}, skipping SendToKds",
                tenantId);
            return;
        }

        // Fetch the order line with modifiers and customizations
        var orderLine = await tenantDb.OrderLines.AsNoTracking()
            .Include(ol => ol.Modifiers)
            .Include(ol => ol.RecipeCustomizations)
            .FirstOrDefaultAsync(ol => ol.Id == orderLineId, ct);

        // A missing order line, or one in any of these three states, ends the action without
        // logging, so such lines never reach a station.
        if (orderLine is null || orderLine.State == "Voided" || orderLine.State == "Cancelled" || orderLine.State == "Gifted")
            return;

        // If this KDS ticket line exists but its quantity is stale (from merge), update it
        var existingLine = await tenantDb.KdsOrderLines.AsNoTracking()
            .AnyAsync(kol => kol.OrderLineId == orderLineId, ct);
        // Once a KDS line exists for this order line, this branch only overwrites its quantity.
        // Modifiers, notes and station stay as they were, and the method always returns here, so a
        // second KDS line is never created for the same order line.
        if (existingLine)
        {
            var newQuantity = orderLine.Quantity;
            // ExecuteUpdateAsync writes straight to the database without the change tracker, so no
            // SaveChangesAsync is needed. Every KDS line with this order line id is updated, and
            // updated holds the row count.
            var updated = await tenantDb.KdsOrderLines
                .Where(kol => kol.OrderLineId == orderLineId)
                .ExecuteUpdateAsync(s => s.SetProperty(kol => kol.Quantity, newQuantity), ct);
            if (updated > 0)
            {
                context.Logger.LogInformation(
                    "Updated KDS order line quantity to {Quantity} for merged order line {OrderLineId}",
                    newQuantity, orderLineId);
                // Push update notification to connected KDS clients
                var notificationService = context.Services.GetService<IKdsNotificationService>();
                if (notificationService is not null)
                {
                    try
                    {
                        // If several KDS lines share the order line id, only the ticket of the
                        // first one returned is notified.
                        var kdsInfo = await tenantDb.KdsOrderLines.AsNoTracking()
                            .Where(kol => kol.OrderLineId == orderLineId)
                            .Select(kol => new { kol.KdsTicketId })
                            .FirstOrDefaultAsync(ct);
                        if (kdsInfo is not null)
                        {
                            var kdsTicketUpdate = await tenantDb.KdsTickets.AsNoTracking()
                                .Include(kt => kt.OrderLines)
                                .FirstAsync(kt => kt.Id == kdsInfo.KdsTicketId, ct);
                            await notificationService.SendTicketUpdatedAsync(
                                tenantId, kdsTicketUpdate.StationId, MapToDto(kdsTicketUpdate), ct);
                        }
                    }
                    catch (Exception ex)
                    {
                        context.Logger.LogWarning(ex,
                            "Failed to push KDS update notification for merged order line");
                    }
                }
            }
            return;
        }

        // Load active stations for this branch
        var stations = await tenantDb.KdsStations.AsNoTracking()
            .Where(s => s.BranchId == branchId && s.IsActive)
            .ToListAsync(ct);

        // With no active station in the branch there is nowhere to route, so the action ends
        // silently.
        if (stations.Count == 0)
            return;

        // Load routing rules for these stations
        var stationIds = stations.Select(s => s.Id).ToList();
        // Only routings that point at the active stations loaded above are considered, so rules
        // for inactive stations drop out.
        var routings = await tenantDb.KdsStationRoutings.AsNoTracking()
            .Where(r => stationIds.Contains(r.StationId))
            .ToListAsync(ct);

        // Find the default station (fallback)
        var defaultStation = stations.FirstOrDefault(s => s.IsDefault);

        // Build routing lookups
        var productRouting = routings
            .Where(r => r.ProductId.HasValue)
            .GroupBy(r => r.ProductId!.Value)
            .ToDictionary(g => g.Key, g => g.First().StationId);

        var categoryRouting = routings
            .Where(r => r.CategoryId.HasValue)
            .GroupBy(r => r.CategoryId!.Value)
            .ToDictionary(g => g.Key, g => g.First().StationId);

        // Resolve product category
        var productCategoryId = await tenantDb.Products.AsNoTracking()
            .Where(p => p.Id == orderLine.ProductId)
            .Select(p => p.CategoryId)
            .FirstOrDefaultAsync(ct);

        // Find matching station: product-specific → category-specific → default
        Guid? targetStationId = null;
        // Product rules outrank category rules. For example, a drink whose product is routed to
        // Bar while its category is routed to Kitchen goes to Bar.
        if (productRouting.TryGetValue(orderLine.ProductId, out var matchedProductStation))
        {
            targetStationId = matchedProductStation;
        }
        else if (productCategoryId.HasValue &&
                 categoryRouting.TryGetValue(productCategoryId.Value, out var matchedCategoryStation))
        {
            targetStationId = matchedCategoryStation;
        }
        else if (defaultStation != null)
        {
            targetStationId = defaultStation.Id;
        }

        // Null is reached only when no product or category rule matches and the branch has no
        // default station.
        if (targetStationId is null)
        {
            context.Logger.LogDebug(
                "No KDS station found for product {ProductId}, skipping",
                orderLine.ProductId);
            return;
        }

        // Serialize modifiers and customizations to JSON
        var modifiersJson = SerializeModifiers(orderLine.Modifiers);
        var customizationsJson = SerializeCustomizations(orderLine.RecipeCustomizations);

        // Check if there's already an open KDS ticket for this ticket at the target station
        var existingTicketInfo = await tenantDb.KdsTickets.AsNoTracking()
            .Where(kt => kt.TicketId == ticketId
                && kt.StationId == targetStationId.Value
                && kt.State != KdsTicketState.Served
                && kt.State != KdsTicketState.Voided)
            .OrderByDescending(kt => kt.CreatedAt)
            .Select(kt => new { Id = kt.Id, LineCount = kt.OrderLines.Count })
            .FirstOrDefaultAsync(ct);

        var notificationService2 = context.Services.GetService<IKdsNotificationService>();

        if (existingTicketInfo is not null)
        {
            // Append order line to existing KDS ticket (entity change, EF tracks it)
            var newLine = KdsOrderLine.Create(
                tenantId, existingTicketInfo.Id, orderLineId, orderLine.ProductNameAr,
                orderLine.ProductNameEn, orderLine.Quantity, modifiersJson,
                orderLine.Notes, existingTicketInfo.LineCount, null, customizationsJson,
                unitCode: orderLine.UnitCode);
            // The earlier queries were AsNoTracking, so this new line is the only entity the save
            // writes.
            tenantDb.KdsOrderLines.Add(newLine);
            await tenantDb.SaveChangesAsync(ct);
            context.Logger.LogInformation(
                "Added order line to existing KDS ticket {KdsTicketId} for ticket {TicketId}",
                existingTicketInfo.Id, ticketId);

            // Push update to connected KDS clients (post-save, never fails the action)
            if (notificationService2 is not null)
            {
                try
                {
                    // The ticket is reloaded with its lines so the pushed DTO includes the line
                    // just saved. A failure here is caught and logged, and the line stays saved.
                    var existingTicket = await tenantDb.KdsTickets.AsNoTracking()
                        .Include(kt => kt.OrderLines)
                        .FirstAsync(kt => kt.Id == existingTicketInfo.Id, ct);
                    await notificationService2.SendTicketUpdatedAsync(
                        tenantId, targetStationId.Value, MapToDto(existingTicket), ct);
                }
                catch (Exception ex)
                {
                    context.Logger.LogWarning(ex,
                        "Failed to push KDS update notification");
                }
            }
            return;
        }

        // Fetch ticket info for new KDS ticket creation
        var ticket = await tenantDb.Tickets.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == ticketId, ct);

        // Without the POS ticket there is no ticket number for the display, so no KDS ticket is
        // created.
        if (ticket is null) return;

        // Resolve cashier name from user profile
        var cashierName = await tenantDb.UserProfiles.AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => u.FullName)
            .FirstOrDefaultAsync(ct) ?? "Unknown";

        // Resolve linked entity info for KDS context
        var linkedEntity = await tenantDb.TicketEntityLinks.AsNoTracking()
            .Where(tel => tel.TicketId == ticketId)
            .Select(tel => new { tel.EntityId, tel.EntityTypeName, tel.EntityName })
            .FirstOrDefaultAsync(ct);

        // No existing open ticket — create a new KDS ticket
        var kdsOrderLine = KdsOrderLine.Create(
            tenantId, Guid.Empty, orderLineId, orderLine.ProductNameAr,
            orderLine.ProductNameEn, orderLine.Quantity, modifiersJson,
            orderLine.Notes, 0, null, customizationsJson, unitCode: orderLine.UnitCode);

        // The order line created above is handed to the new ticket in its line list, and its sort
        // order of 0 makes it the first line.
        var newKdsTicket = KdsTicket.Create(
            tenantId, branchId, targetStationId.Value, ticketId, ticket.TicketNumber,
            cashierName, new List<KdsOrderLine> { kdsOrderLine },
            linkedEntity?.EntityId, linkedEntity?.EntityTypeName, linkedEntity?.EntityName,
            null, ticket.DisplayNumber);

        tenantDb.KdsTickets.Add(newKdsTicket);
        // The ticket's Id is read after this save for both the log entry and the DTO.
        await tenantDb.SaveChangesAsync(ct);
        context.Logger.LogInformation(
            "Created KDS ticket {KdsTicketId} for ticket {TicketId} at station {StationId}",
            newKdsTicket.Id, ticketId, targetStationId.Value);

        // Push notification to connected KDS clients (post-save, never fails the action)
        if (notificationService2 is not null)
        {
            try
            {
                // The in-memory ticket already holds its single line, so unlike the append path it
                // is mapped without reloading.
                await notificationService2.SendNewTicketAsync(
                    tenantId, targetStationId.Value, MapToDto(newKdsTicket), ct);
            }
            catch (Exception ex)
            {
                context.Logger.LogWarning(ex,
                    "Failed to push KDS new ticket notification");
            }
        }
    }

    /// <summary>
    /// Flattens a ticket and its lines for clients, turning state and priority enums into their
    /// names and ordering lines by SortOrder. OrderLines must be loaded, which is why both reload
    /// queries Include them.
    /// </summary>
    private static KdsTicketDto MapToDto(KdsTicket ticket) => new(
        ticket.Id, ticket.StationId, ticket.TicketId, ticket.TicketNumber,
        ticket.DisplayNumber, ticket.State.ToString(), ticket.Priority.ToString(),
        ticket.CreatedByUserName, ticket.CreatedAt, ticket.StartedAt,
        ticket.ReadyAt, ticket.ServedAt, ticket.VoidedAt, ticket.ModifiedAt,
        ticket.EntityId, ticket.EntityTypeName, ticket.EntityName,
        ticket.OrderLines.OrderBy(ol => ol.SortOrder).Select(ol => new KdsOrderLineDto(
            ol.Id, ol.OrderLineId, ol.ProductNameAr, ol.ProductNameEn, ol.Quantity,
            ol.ModifiersJson, ol.CustomizationsJson, ol.Notes, ol.SortOrder, ol.IsVoided, ol.UnitCode)).ToList());

    /// <summary>
    /// An empty list gives null rather than an empty JSON array, so lines without modifiers store
    /// no JSON. Each modifier becomes an object with four properties named after the members it
    /// copies.
    /// </summary>
    private static string? SerializeModifiers(IReadOnlyList<OrderLineModifier> modifiers)
    {
        if (modifiers.Count == 0) return null;
        var items = modifiers.Select(m => new
        {
            m.ModifierId,
            m.NameAr,
            m.NameEn,
            m.PriceAdjustment
        });
        return JsonSerializer.Serialize(items);
    }

    private static string? SerializeCustomizations(
        IReadOnlyList<OrderLineRecipeCustomization> customizations)
    {
        if (customizations.Count == 0) return null;
        // Action is written as the enum's name via ToString rather than its numeric value. An
        // empty list returns null, as for modifiers.
        var items = customizations.Select(c => new
        {
            Action = c.Action.ToString(),
            OriginalNameAr = c.OriginalNameAr,
            OriginalNameEn = c.OriginalNameEn,
            SubstituteNameAr = c.SubstituteNameAr,
            SubstituteNameEn = c.SubstituteNameEn,
            PriceAdjustment = c.PriceAdjustment
        });
        return JsonSerializer.Serialize(items);
    }
}
