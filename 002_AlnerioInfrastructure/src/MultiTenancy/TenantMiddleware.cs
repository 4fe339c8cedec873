/*
 * Sets up the tenant context for each authenticated tenant user before the rest of the pipeline
 * runs. It reads tenant, user, branch, terminal and printer ids from the claims, resolves
 * effective permissions, passes the session gate, fills the scoped tenant service and sets the
 * tenant connection string for this flow. Anonymous requests, device hosts and tokens without a
 * parseable tenant_id pass straight through and leave the tenant service at its defaults. A
 * revoked session ends with the gate's 401, and a failed database lookup ends with a 503 JSON
 * body; either way the next component is not called.
 */
using System.Security.Claims;
using Alnerio.Application.Common.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.MultiTenancy;

public sealed class TenantMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<TenantMiddleware> _logger;

    public TenantMiddleware(RequestDelegate next, ILogger<TenantMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    /// <summary>
    /// Services taken as InvokeAsync parameters are resolved per request, so the tenant service
    /// filled here is the instance later request code receives.
    /// </summary>
    public async Task InvokeAsync(
        HttpContext context,
        ICurrentTenantService tenantService,
        ITenantConnectionResolver connectionResolver,
        IPermissionResolver permissionResolver,
        ISessionLiveness sessions)
    {
        if (context.User.Identity?.IsAuthenticated != true)
        {
            await _next(context);
            return;
        }

        if (Alnerio.Application.Devices.DeviceHostAuth.IsDeviceHost(context.User))
        {
            // Device hosts authenticate with a device identity, not a tenant
            // user — there is no tenant to resolve for them here.
            await _next(context);
            return;
        }

        var tenantIdClaim = context.User.FindFirst("tenant_id");
        var userIdClaim = context.User.FindFirst(ClaimTypes.NameIdentifier);
        var branchIdClaim = context.User.FindFirst("branch_id");
        var terminalIdClaim = context.User.FindFirst("terminal_id");
        var boundPrinterIdClaim = context.User.FindFirst("bound_printer_id");

        if (tenantIdClaim == null || !Guid.TryParse(tenantIdClaim.Value, out var tenantId))
        {
            await _next(context);
            return;
        }

        // A missing or malformed user claim leaves userId as Guid.Empty, and the gate then skips
        // the session-liveness check.
        _ = Guid.TryParse(userIdClaim?.Value, out var userId);
        // An absent or non-GUID branch claim yields null instead of failing the request.
        Guid? branchId = Guid.TryParse(branchIdClaim?.Value, out var bId) ? bId : null;

        // Optional: not every token carries terminal/printer claims
        Guid? terminalId = Guid.TryParse(terminalIdClaim?.Value, out var tId) ? tId : null;
        Guid? boundPrinterId = Guid.TryParse(boundPrinterIdClaim?.Value, out var bpId) ? bpId : null;

        // Permissions are resolved per request.
        var effective = await permissionResolver.ResolveAsync(tenantId, userId, context.RequestAborted);

        // Reject a revoked session before any tenant database connection is opened.
        if (!await SessionGate.AllowAsync(context, userId, effective, sessions))
        {
            return;
        }

        // Runs only after the gate has passed, so a revoked token never gets tenant context or
        // permissions.
        tenantService.SetTenant(tenantId, userId, branchId, effective.Permissions, terminalId, boundPrinterId);

        try
        {
            // Only InvalidOperationException is caught, which the resolver throws for a missing
            // row, a host outside the allowlist or a bad name; any other exception propagates.
            var connectionString = await connectionResolver.ResolveAsync(tenantId, context.RequestAborted);
            connectionResolver.SetCurrentConnectionString(connectionString);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex, "Failed to resolve database for tenant {TenantId}", tenantId);
            // At this point the tenant service is already filled but no connection string was set
            // on the flow.
            context.Response.StatusCode = 503;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    code = "TENANT_DB_UNAVAILABLE",
                    message = "Your business database is not available yet. Please try again in a moment."
                }, JsonOptions),
                context.RequestAborted);
            return;
        }

        await _next(context);
    }

    static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()  { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };
}
