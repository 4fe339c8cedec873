using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.Services;
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Api.Middleware;

/// <summary>
/// Opportunistically records the sending terminal's shipped-app version from the
/// <c>X-Alnerio-Terminal-Version</c> header. Runs after the rest of the pipeline on every
/// request and relies on <see cref="TerminalVersionThrottle" /> to keep the number of
/// writes bounded.
///
/// <para>
/// Updates the existing <see cref="Terminal.AppVersion" /> / <see cref="Terminal.LastSeenAt" />
/// columns via a direct ExecuteUpdateAsync so it does not reload the terminal entity on the
/// request path. The terminal is resolved from the <c>terminal_id</c> claim; the update is
/// still guarded by tenant ownership and terminal activity, and a write failure is swallowed
/// rather than failing an otherwise healthy request.
/// </para>
///
/// <para>
/// Must be placed after <c>UseAuthentication</c> / <c>UseAuthorization</c> /
/// <c>UseTenantMiddleware</c> so the claims principal and <see cref="ICurrentTenantService" />
/// are populated by the time it runs.
/// </para>
/// </summary>
public sealed class TerminalVersionTelemetryMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<TerminalVersionTelemetryMiddleware> _logger;

    public TerminalVersionTelemetryMiddleware(
        RequestDelegate next,
        ILogger<TerminalVersionTelemetryMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(
        HttpContext context,
        ICurrentTenantService tenant,
        TerminalVersionThrottle throttle)
    {
        // The rest of the pipeline runs first, so any early return below leaves the response
        // untouched and telemetry cannot delay or alter it.
        await _next(context);

        // Cheap pre-checks before touching the database: no header, or a request that
        // did not resolve to an authenticated tenant, costs nothing beyond this point.
        if (tenant.TenantId == Guid.Empty)
            return;

        // A missing, malformed or empty terminal_id claim means the caller is not a till, so
        // nothing is recorded.
        if (!Guid.TryParse(context.User.FindFirst("terminal_id")?.Value, out var terminalId)
            || terminalId == Guid.Empty)
            return;

        if (!context.Request.Headers.TryGetValue(
            "X-Alnerio-Terminal-Version", out var headerValues))
            return;

        // Only the first header value is considered; repeated headers beyond it are ignored.
        var raw = headerValues.FirstOrDefault();
        if (!TerminalVersionTelemetry.IsValidVersion(raw))
            return;

        // IsValidVersion returned true, so raw is treated as non-null from here on.
        var version = raw!;
        // The throttle is consulted before any database work; a false result skips the write
        // entirely.
        if (!throttle.ShouldRecord(tenant.TenantId, terminalId, version, DateTime.UtcNow))
            return;

        try
        {
            // Resolved from the request scope rather than injected, so the tenant context is only
            // fetched when a write will actually happen.
            var tenantDb = context.RequestServices.GetRequiredService<ITenantDbContext>();
            var now = DateTime.UtcNow;

            // Tenant and IsActive filters mean a claim naming another tenant's terminal, or a
            // deactivated one, updates zero rows without error.
            await tenantDb.Terminals
                .Where(t => t.Id == terminalId
                         && t.TenantId == tenant.TenantId
                         && t.IsActive)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(t => t.AppVersion, version)
                    .SetProperty(t => t.LastSeenAt, now),
                    context.RequestAborted);
        }
        catch (Exception ex)
        {
            // Telemetry must never fail a healthy request.
            _logger.LogDebug(ex, "Terminal version telemetry write failed (ignored)");
        }
    }
}
