using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Automation.Services;

/// <summary>
/// Purga de <c>RuleExecutionLog</c> por fecha: el diagnóstico se conserva un tiempo y luego se borra.
/// </summary>
/// <remarks>
/// Escribe por <see cref="ITenantDbContext"/> (no <c>IApplicationDbContext</c>): la purga corre
/// dentro del scope del tenant al que pertenecen los logs.
/// Por lotes en vez de un borrado de golpe: un diagnóstico de alto volumen no debe dejar bloqueada la
/// tabla; purga por lotes hasta agotar lo vencido.
/// </remarks>
public static class RuleExecutionLogRetention
{
    /// <summary>Llave de configuración de los días de retención.</summary>
    public const string RetentionDaysKey = "RuleEngine:ExecutionLogRetentionDays";

    public const int DefaultRetentionDays = 30;

    private const int BatchSize = 1000;

    /// <summary>Días de retención configurados; vacío o no numérico → <see cref="DefaultRetentionDays"/>. 0 o
    /// negativo deshabilita la purga (retención indefinida).</summary>
    public static int ResolveDays(string? configured)
        => int.TryParse(configured, out var days) ? days : DefaultRetentionDays;

    /// <summary>Borra los logs del tenant anteriores a la fecha de corte. Devuelve el total purgado.
    /// <paramref name="retentionDays"/> ≤ 0 la deshabilita (no purga nada).</summary>
    public static async Task<int> PruneAsync(
        ITenantDbContext db,
        Guid tenantId,
        int retentionDays,
        DateTime nowUtc,
        ILogger logger,
        CancellationToken ct = default)
    {
        if (retentionDays <= 0)
        {
            return 0;
        }

        // Example: nowUtc at noon on the 31st with 30 days gives a cutoff of noon on the 1st; rows
        // exactly at the cutoff are kept.
        var cutoff = nowUtc.AddDays(-retentionDays);
        var total = 0;
        int affected;
        do
        {
            // Each pass deletes at most BatchSize rows in Id order, so no single statement holds
            // locks across the whole expired range.
            affected = await db.RuleExecutionLog
                .Where(l => l.TenantId == tenantId && l.ExecutedAt < cutoff)
                .OrderBy(l => l.Id)
                .Take(BatchSize)
                .ExecuteDeleteAsync(ct);
            total += affected;
        } while (affected == BatchSize && !ct.IsCancellationRequested);

        // Logs only when something was purged, so idle runs add no log noise.
        if (total > 0)
        {
            logger.LogInformation(
                "Pruned {Count} rule execution log row(s) older than {Days} day(s) for tenant {TenantId}",
                total, retentionDays, tenantId);
        }

        return total;
    }
}
