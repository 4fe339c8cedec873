using System.Text.Json;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Services;

/// <summary>
/// Escribe las filas de <see cref="RuleExecutionLog"/> (diagnóstico por ejecución) en un DbContext
/// multitenant de un scope CREADO acá, nunca el del evento de disparo: el scope del evento suelta su
/// DbContext al retornar, y una escritura tardía persistiría sobre un contexto ya liberado o reusado
/// por otro evento.
/// </summary>
public sealed class RuleExecutionRecorder : IRuleExecutionRecorder
{
    /// <summary>Las actions del log se serializan en camelCase, con el perfil <c>Web</c> de
    /// <see cref="JsonSerializer"/>.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Tope de los mensajes de error en el log — diagnóstico, no contenedor de
    /// mensajes enormes.</summary>
    private const int MaxErrorLength = 2000;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<RuleExecutionRecorder> _logger;

    public RuleExecutionRecorder(IServiceScopeFactory scopeFactory, ILogger<RuleExecutionRecorder> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task RecordAsync(
        IRuleEvent ruleEvent, IReadOnlyList<RuleExecutionRecord> records, CancellationToken ct)
    {
        // Nothing to write for an empty batch, and a row without a tenant would not fit the tenant
        // context.
        if (records.Count == 0 || ruleEvent.TenantId == Guid.Empty)
        {
            return;
        }

        // Diagnóstico best-effort: que falle escribiendo el log nunca rompe el despacho del evento
        // (el try envuelve el scope completo — crear el scope también puede fallar).
        try
        {
            // The scope is owned and disposed here, so the DbContext lives exactly as long as this
            // write.
            await using var scope = _scopeFactory.CreateAsyncScope();
            // El scope propio de este servicio arranca sin contexto de tenant; el initializer lo
            // restaura desde el evento.
            var scopeInitializer = scope.ServiceProvider.GetService<IRuleEventScopeInitializer>();
            // Without a registered initializer the scope keeps no tenant context, and the write
            // relies on whatever the tenant DbContext does without one.
            if (scopeInitializer is not null)
            {
                await scopeInitializer.InitializeAsync(scope.ServiceProvider, ruleEvent, ct);
            }
            // Resolved only after initialization, so the context is created with the tenant
            // already set.
            var db = scope.ServiceProvider.GetRequiredService<ITenantDbContext>();
            foreach (var record in records)
            {
                db.RuleExecutionLog.Add(RuleExecutionLog.Create(
                    ruleEvent.TenantId,
                    record.RuleId,
                    record.RuleName,
                    record.EventType,
                    record.Status,
                    JsonSerializer.Serialize(record.Actions, JsonOptions),
                    Truncate(record.ErrorMessage),
                    record.DurationMs));
            }

            // Una ejecución detenida se notifica al operador de la sesión.
            await RingStoppedAsync(db, ruleEvent, records, ct);

            // Log rows and notifications are saved in one call, so a failure loses both together
            // and only a warning remains.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex, "Could not write {Count} rule execution log row(s) for event {EventType}",
                records.Count, ruleEvent.EventType);
        }
    }

    /// <summary>Una ejecución detenida (y no rechazada) es un fallo operativo: una notificación por
    /// regla, al operador de la sesión (<c>UserId</c>), con la primera action fallida y el número de
    /// ticket si el evento lo trae.</summary>
    private static async Task RingStoppedAsync(
        ITenantDbContext db, IRuleEvent ruleEvent, IReadOnlyList<RuleExecutionRecord> records, CancellationToken ct)
    {
        // Without a session operator there is nobody to notify.
        if (ruleEvent.UserId == Guid.Empty)
        {
            return;
        }
        foreach (var record in records.Where(r => r.Stopped && !r.Refused))
        {
            // Only the first failed action is reported; null when the stop had no action marked
            // Failed.
            var failed = record.Actions.FirstOrDefault(a => a.Status == "Failed");
            // The ticket number is looked up only when the event carries a Guid ticket id;
            // otherwise, or if the ticket is not found, it is empty.
            var number = ruleEvent.Properties.TryGetValue("ticket.id", out var t) && t is Guid ticketId
                ? await db.Tickets.AsNoTracking().Where(x => x.Id == ticketId).Select(x => x.DisplayNumber)
                      .FirstOrDefaultAsync(ct) ?? string.Empty
                : string.Empty;
            // The rule name is the field given to EncodeWithin with the 500 limit, so a long name
            // does not push the other fields out.
            var message = LocalizedNotification.EncodeWithin("workflowActionFailed", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["rule"] = record.RuleName,
                ["action"] = failed?.ActionType,
                ["code"] = failed?.ErrorCode,
                ["number"] = number,
            }, "rule", 500);
            db.Notifications.Add(Notification.Create(ruleEvent.TenantId, ruleEvent.UserId, message, "warning", "automation"));
        }
    }

    /// <summary>
    /// Example: a 2500-character message keeps its first 2000 characters; null passes through.
    /// </summary>
    private static string? Truncate(string? message)
        => message is null || message.Length <= MaxErrorLength
            ? message
            : message[..MaxErrorLength];
}
