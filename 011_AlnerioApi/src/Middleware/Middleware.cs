using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Database;
using Alnerio.Application.Updates;
using Alnerio.Domain.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace Alnerio.Api.Middleware;

/// <summary>
/// Turns any exception thrown further down the pipeline into a JSON ApiResponse, with a status code
/// and log level that fit the exception type.
/// </summary>
public sealed class ExceptionHandlingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ExceptionHandlingMiddleware> _logger;

    /// <summary>
    /// 499 is nginx's "client closed request" - logged as such, never as a 500, so an expected client
    /// disconnect cannot register as a server fault.
    /// </summary>
    public const int ClientClosedRequest = 499;

    public ExceptionHandlingMiddleware(RequestDelegate next, ILogger<ExceptionHandlingMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext httpContext)
    {
        try
        {
            await _next(httpContext);
        }
        catch (Exception ex)
        {
            await HandleExceptionAsync(httpContext, ex);
        }
    }

    private async Task HandleExceptionAsync(HttpContext httpContext, Exception exception)
    {
        // A client that disconnected mid-request (nginx behind, or a browser restart) throws an
        // OperationCanceledException whose token is the request's. That is expected, not a fault: it
        // must not be logged at Error nor answered with a 500.
        if (exception is OperationCanceledException && httpContext.RequestAborted.IsCancellationRequested)
        {
            _logger.LogInformation("Request abandoned by the client: {Method} {Path}",
                httpContext.Request.Method, httpContext.Request.Path);

            // Once the body has started the status line is already sent, and setting StatusCode
            // then would throw.
            if (!httpContext.Response.HasStarted)
            {
                httpContext.Response.StatusCode = ClientClosedRequest;
            }

            return;
        }

        // Arms are tried in order, so each subclass must come before its base type.
        // ResourceCapExceeded, SetupCodeRequired and PermissionRefused all come ahead of
        // DomainException, and UpdateConflict ahead of ConflictException if it derives from it.
        var (statusCode, response) = exception switch
        {
            ValidationException validationException => (
                (int)HttpStatusCode.UnprocessableEntity,
                ApiResponse.Fail("VALIDATION_ERROR", validationException.Message,
                    validationException.Errors.Select(e => $"{e.Field}: {e.Message}").ToList(),
                    details: new
                    {
                        errors = validationException.Errors
                            .Select(e => new { field = e.Field, code = e.Code, message = e.Message, values = e.Values })
                            .ToList()
                    })),

            NotFoundException notFoundException => (
                (int)HttpStatusCode.NotFound,
                ApiResponse.Fail("NOT_FOUND", notFoundException.Message)),

            // Distinct from NOT_FOUND: the record exists but the caller may not see it (a direct id
            // past the live query filters). A 403 says "no", a 404 would say "no such record".
            ForbiddenException forbiddenException => (
                (int)HttpStatusCode.Forbidden,
                forbiddenException.Details is null
                    ? ApiResponse.Fail(forbiddenException.ErrorCode, forbiddenException.Message)
                    : ApiResponse.Fail(forbiddenException.ErrorCode, forbiddenException.Message,
                        details: forbiddenException.Details)),

            // Carries its own error code (PLAN_FULL / BRANCH_LIMIT_EXCEEDED / USER_LIMIT_EXCEEDED), so
            // it is handled ahead of DomainException, which would stamp it with a domain code.
            ResourceCapExceededException capException => (
                (int)HttpStatusCode.BadRequest,
                ApiResponse.Fail(
                    capException.ErrorCode,
                    capException.Message,
                    details: new
                    {
                        resource = capException.Resource,
                        cap = capException.Cap,
                        active = capException.Active,
                        oneWouldBeEnough = capException.OneWouldBeEnough
                    })),

            TicketRequiresFieldsException ticketException => (
                (int)HttpStatusCode.BadRequest,
                ApiResponse.Fail(
                    "TICKET_REQUIRES_FIELDS",
                    ticketException.Message,
                    details: new
                    {
                        missingFields = ticketException.MissingFields
                    })),

            // Entity-type gating at ticket finalization: registered entity types, not fields. The
            // 400 mirrors the register's blocking result, names included.
            TicketRequiresEntitiesException entitiesException => (
                (int)HttpStatusCode.BadRequest,
                ApiResponse.Fail(
                    "TICKET_REQUIRES_ENTITIES",
                    entitiesException.Message,
                    details: new
                    {
                        missingEntityTypes = entitiesException.MissingEntityTypes
                            .Select(t => new { id = t.Id, nameAr = t.NameAr, nameEn = t.NameEn })
                            .ToList(),
                        strict = entitiesException.Strict
                    })),

            PosNotReadyException notReadyException => (
                // 403: the caller may POS, but this device is not yet cleared to. "Not open yet" is the
                // cashier's session state, not a conflict, so it is not a 409.
                (int)HttpStatusCode.Forbidden,
                ApiResponse.Fail(
                    "POS_NOT_READY",
                    notReadyException.Message,
                    details: new
                    {
                        unmetKeys = notReadyException.UnmetKeys
                    })),

            SalesBlockedException salesBlockedException => (
                (int)HttpStatusCode.Conflict,
                ApiResponse.Fail(
                    salesBlockedException.Code,
                    salesBlockedException.Message,
                    details: new
                    {
                        expiresAt = salesBlockedException.ExpiresAtUtc,
                        blockedSince = salesBlockedException.BlockedSinceUtc
                    })),

            // Update Center conflicts answer 409 with the exception's own code and no details.
            UpdateConflictException conflictException => (
                (int)HttpStatusCode.Conflict,
                ApiResponse.Fail(conflictException.Code, conflictException.Message)),

            ConflictException conflictDomainException => (
                (int)HttpStatusCode.Conflict,
                conflictDomainException.Details is null
                    ? ApiResponse.Fail(conflictDomainException.Code, conflictDomainException.Message)
                    : ApiResponse.Fail(conflictDomainException.Code, conflictDomainException.Message,
                        details: conflictDomainException.Details)),

            // Before DomainException on purpose: SetupCodeRequiredException sits under DomainException,
            // and its 428 says "there IS a code, here is how to get it" - which is all the caller can do.
            SetupCodeRequiredException setupCodeException => (
                (int)HttpStatusCode.PreconditionRequired,
                ApiResponse.Fail(setupCodeException.Code, setupCodeException.Message)),

            // A user lacking the permission for a financial-integrity action - a refund without
            // sales.return.process - must not masquerade as a clean "nothing left to refund" 400.
            PermissionRefusedException permissionRefused => (
                (int)HttpStatusCode.Forbidden,
                permissionRefused.Details is null
                    ? ApiResponse.Fail(permissionRefused.Code, permissionRefused.Message)
                    : ApiResponse.Fail(permissionRefused.Code, permissionRefused.Message, details: permissionRefused.Details)),

            // Concurrency / idempotency conflicts are 409, not 400: the caller did nothing wrong and
            // can retry with fresh state.
            DomainException domainException => (
                IsConflictCode(domainException.Code) ? (int)HttpStatusCode.Conflict : (int)HttpStatusCode.BadRequest,
                domainException.Details is null
                    ? ApiResponse.Fail(domainException.Code, domainException.Message)
                    : ApiResponse.Fail(domainException.Code, domainException.Message,
                        details: domainException.Details)),

            UnauthorizedAccessException unauthorizedException => (
                (int)HttpStatusCode.Unauthorized,
                ApiResponse.Fail("UNAUTHORIZED", unauthorizedException.Message)),

            // Malformed client input (e.g. an invalid enum value string), not a server fault.
            BadHttpRequestException bad => (bad.StatusCode, ApiResponse.Fail("INVALID_REQUEST_BODY", "The request body could not be read.")),

            DbUpdateConcurrencyException => (
                (int)HttpStatusCode.Conflict,
                ApiResponse.Fail("CONCURRENCY_CONFLICT", "The record was modified by another user. Please refresh and try again.")),

            // Before the generic 500: infrastructure that is genuinely busy (single-writer contention
            // that exhausted the busy_timeout) answers 503 + Retry-After, distinct from the 500
            // "server error" the operator is told to restart and report on.
            _ when httpContext.RequestServices?.GetService<IDatabaseBusyDetector>()?.IsBusy(exception) == true
                => WriteBusyResponse(httpContext),

            _ => (
                (int)HttpStatusCode.InternalServerError,
                ApiResponse.Fail("INTERNAL_ERROR", "An unexpected error occurred."))
        };

        // Validation failures are client errors, not server faults - keep them out of Error level so
        // dashboards and alerting are not flooded with levels that mean "the caller sent bad input".
        if (exception is ValidationException valEx)
        {
            _logger.LogWarning(exception, "Validation error: {Errors}",
                string.Join("; ", valEx.Errors.Select(e => $"{e.Field}: {e.Message}")));
        }
        else if (exception is NotFoundException notFound)
        {
            _logger.LogWarning("Entity not found: {EntityName} {Id}", notFound.EntityName, notFound.Id);
        }
        else if (exception is ForbiddenException forbidden)
        {
            _logger.LogWarning(exception, "Access denied: {Reason}", forbidden.Reason);
        }
        else if (exception is ResourceCapExceededException capped)
        {
            _logger.LogWarning("Resource cap refused a creation: {Resource} cap {Cap}, active {Active}",
                capped.Resource, capped.Cap, capped.Active);
        }
        else if (exception is TicketRequiresFieldsException missingFields)
        {
            _logger.LogWarning(exception, "Ticket missing required fields: {Fields}",
                string.Join(", ", missingFields.MissingFields));
        }
        else if (exception is TicketRequiresEntitiesException missingEntities)
        {
            _logger.LogWarning(exception, "Ticket missing required entity types: {EntityTypes}",
                string.Join(", ", missingEntities.MissingEntityTypes.Select(t => t.Id)));
        }
        else if (exception is PosNotReadyException notReady)
        {
            _logger.LogWarning(exception, "POS not ready: unmet {Unmet}", string.Join(", ", notReady.UnmetKeys));
        }
        else if (exception is SalesBlockedException salesBlocked)
        {
            _logger.LogWarning(exception, "Sales blocked: {Code}", salesBlocked.Code);
        }
        else if (exception is UpdateConflictException updateConflict)
        {
            _logger.LogWarning(exception, "Update Center conflict: {Code} {Message}", updateConflict.Code, updateConflict.Message);
        }
        else if (exception is ConflictException conflictError)
        {
            _logger.LogWarning(exception, "Conflict: {Code} {Message}", conflictError.Code, conflictError.Message);
        }
        else if (exception is SetupCodeRequiredException setupCodeRequired)
        {
            _logger.LogWarning("Setup code refused: {Code}", setupCodeRequired.Code);
        }
        else if (exception is PermissionRefusedException permissionRefusedLogged)
        {
            _logger.LogWarning("Permission refused: {Code} {Message}", permissionRefusedLogged.Code, permissionRefusedLogged.Message);
        }
        else if (exception is DomainException domain)
        {
            _logger.LogWarning(exception, "Domain error: {Code} {Message}", domain.Code, domain.Message);
        }
        else if (exception is UnauthorizedAccessException unauthorized)
        {
            _logger.LogWarning(exception, "Unauthorized: {Message}", unauthorized.Message);
        }
        else if (exception is BadHttpRequestException badRequest)
        {
            _logger.LogWarning(badRequest, "Bad request body: {Message}", badRequest.Message);
        }
        else if (exception is DbUpdateConcurrencyException)
        {
            _logger.LogWarning(exception, "Concurrency conflict: {Message}", exception.Message);
        }
        else if (statusCode == (int)HttpStatusCode.ServiceUnavailable)
        {
            _logger.LogWarning(exception, "Database busy: {Message}", exception.Message);
        }
        else
        {
            _logger.LogError(exception, "Unhandled exception");
        }

        // Nothing checks HasStarted on this path, so setting the status and writing only work if
        // the failing handler had not yet started the response.
        httpContext.Response.StatusCode = statusCode;
        httpContext.Response.ContentType = "application/json";

        // Built for each error: camelCase names plus the UTC DateTime converters make error
        // payloads such as expiresAt read the same as normal responses.
        var serializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters =
            {
                new Serialization.UtcDateTimeJsonConverter(),
                new Serialization.UtcNullableDateTimeJsonConverter()
            }
        };
        var json = JsonSerializer.Serialize(response, serializerOptions);
        await httpContext.Response.WriteAsync(json);
    }

    /// <summary>
    /// Codes that mean "another action won the race, retry" rather than "the request was wrong". 409 lets
    /// a well-behaved client retry with fresh state instead of alerting the cashier.
    /// </summary>
    internal static bool IsConflictCode(string code)
        => code is "CONCURRENCY_CONFLICT" or "IDEMPOTENCY_KEY_REUSED";

    private static (int status, ApiResponse response) WriteBusyResponse(HttpContext httpContext)
    {
        // The cashier is competing for the single writer. Ask them to wait a moment and try again -
        // "restart the POS" is the wrong instruction for a busy database.
        httpContext.Response.Headers.RetryAfter = "2";
        return ((int)HttpStatusCode.ServiceUnavailable,
            ApiResponse.Fail("DATABASE_BUSY", "The database was busy. Wait a moment, check, and try again."));
    }
}

/// <summary>
/// Serves the Brotli or gzip variant (.br / .gz) of a file under /assets/ when the client accepts that
/// encoding and the variant exists in the web root; every other request goes on to the next middleware.
/// </summary>
public sealed class PrecompressedAssetsMiddleware
{
    /// <summary>
    /// Order is preference: when the client accepts both, Brotli is tried first and gzip is used
    /// only if no .br file exists.
    /// </summary>
    private static readonly (string Encoding, string Suffix)[] Encodings =
    [
        ("br", ".br"),
        ("gzip", ".gz")
    ];

    private readonly RequestDelegate _next;
    private readonly IFileProvider _webRoot;
    private readonly IContentTypeProvider _contentTypes;

    public PrecompressedAssetsMiddleware(
        RequestDelegate next, IFileProvider webRoot, IContentTypeProvider contentTypes)
    {
        _next = next;
        _webRoot = webRoot;
        _contentTypes = contentTypes;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var request = context.Request;

        if ((!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method)) ||
            request.Path.Value is not { } path ||
            !path.StartsWith("/assets/", StringComparison.OrdinalIgnoreCase) ||
            !_contentTypes.TryGetContentType(path, out var contentType))
        {
            await _next(context);
            return;
        }

        // Set even when no variant is served, so caches keep compressed and plain replies to the
        // same URL apart.
        context.Response.Headers.Vary = HeaderNames.AcceptEncoding;
        var accepted = request.GetTypedHeaders().AcceptEncoding;

        foreach (var (encoding, suffix) in Encodings)
        {
            if (!Accepts(accepted, encoding))
            {
                continue;
            }

            var variant = _webRoot.GetFileInfo(path + suffix);
            if (!variant.Exists || variant.IsDirectory)
            {
                continue;
            }

            var response = context.Response;
            response.ContentType = contentType;
            response.ContentLength = variant.Length;
            response.Headers.ContentEncoding = encoding;
            // A one-year immutable lifetime assumes each /assets/ file name changes whenever its
            // content does.
            response.Headers.CacheControl = "public, max-age=31536000, immutable";

            if (HttpMethods.IsHead(request.Method))
            {
                // HEAD gets the same headers, including the variant's length, but no body.
                return;
            }

            // SendFileAsync rather than a stream copy.
            await response.SendFileAsync(variant, context.RequestAborted);
            return;
        }

        await _next(context);
    }

    /// <summary>
    /// An entry with q=0 refuses that encoding. A "*" entry accepts any encoding, but an explicit
    /// "br;q=0" next to "*;q=1" still refuses br.
    /// </summary>
    private static bool Accepts(IList<StringWithQualityHeaderValue> accepted, string encoding) =>
        !accepted.Any(a => a.Quality is 0 && string.Equals(a.Value.Value, encoding, StringComparison.OrdinalIgnoreCase)) &&
        accepted.Any(a =>
            a.Quality is not 0 &&
                (string.Equals(a.Value.Value, encoding, StringComparison.OrdinalIgnoreCase) ||
                 a.Value.Value == "*"));
}

/// <summary>
/// Logs one line per request with method, path, status code and elapsed time: requests taking
/// >=1000ms (hub requests excepted) at Warning, failed (4xx/5xx) or non-GET requests at Information,
/// and everything else at Debug. Exceptions are still logged by ExceptionHandlingMiddleware at their
/// own level.
/// </summary>
public sealed class RequestLoggingMiddleware
{
    private const double SlowRequestMs = 1000;

    private readonly RequestDelegate _next;
    private readonly ILogger<RequestLoggingMiddleware> _logger;

    public RequestLoggingMiddleware(RequestDelegate next, ILogger<RequestLoggingMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext httpContext)
    {
        var startedAt = Stopwatch.GetTimestamp();
        try
        {
            await _next(httpContext);
        }
        finally
        {
            var elapsed = Stopwatch.GetElapsedTime(startedAt);
            var statusCode = httpContext.Response.StatusCode;
            // Hub connections stay open for their whole life, so their long elapsed time is not
            // treated as a slow request.
            var isHub = httpContext.Request.Path.StartsWithSegments("/hubs");

            // Slowness outranks everything: a slow 500 logs at Warning. A fast POST returning 200
            // logs at Information, and only fast successful GETs drop to Debug.
            var level = !isHub && elapsed.TotalMilliseconds >= SlowRequestMs
                ? LogLevel.Warning
                : statusCode >= 400 || !HttpMethods.IsGet(httpContext.Request.Method)
                    ? LogLevel.Information
                    : LogLevel.Debug;

            _logger.Log(level,
                "HTTP {Method} {Path} responded {StatusCode} in {ElapsedMs:0.00}ms",
                httpContext.Request.Method,
                httpContext.Request.Path,
                statusCode,
                elapsed.TotalMilliseconds);
        }
    }
}

/// <summary>
/// Adds nosniff, frame denial, no-referrer and a same-origin Content-Security-Policy to every
/// response.
/// </summary>
public sealed class SecurityHeadersMiddleware
{
    private readonly RequestDelegate _next;

    public const string ContentSecurityPolicy =
        "default-src 'self'; " +
        "script-src 'self'; " +
        "style-src 'self' 'unsafe-inline'; " +
        "img-src 'self' data: blob: https: http:; " +
        "font-src 'self' data:; " +
        "connect-src 'self' ws: wss: data: blob:; " +
        "media-src 'self' data: blob:; " +
        "worker-src 'self' blob:; " +
        "frame-src 'self' blob:; " +
        "object-src 'none'; " +
        "base-uri 'self'; " +
        "form-action 'self'; " +
        "frame-ancestors 'none'";

    public SecurityHeadersMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public Task InvokeAsync(HttpContext context)
    {
        // OnStarting, rather than a single line before `return _next(context)`: writing a header
        // after the body has begun throws "headers are read-only", so the header goes out with the
        // first response byte instead, whatever the path.
        // /scalar is the API reference (Scalar.AspNetCore) and gets no Content-Security-Policy here;
        // every other path keeps the same-origin policy unless one was already set.
        context.Response.OnStarting(static state =>
        {
            var httpContext = (HttpContext)state;
            var headers = httpContext.Response.Headers;
            headers["X-Content-Type-Options"] = "nosniff";
            headers["X-Frame-Options"] = "DENY";
            headers["Referrer-Policy"] = "no-referrer";

            // A policy already set further down the pipeline wins over this default.
            if (!headers.ContainsKey("Content-Security-Policy") &&
                !httpContext.Request.Path.StartsWithSegments("/scalar"))
            {
                headers["Content-Security-Policy"] = ContentSecurityPolicy;
            }

            return Task.CompletedTask;
        }, context);

        return _next(context);
    }
}

/// <summary>
/// While the desktop host reports database maintenance, every gated API request is answered with a
/// 503 DATABASE_MAINTENANCE response instead of reaching the rest of the pipeline.
/// </summary>
public sealed class SharedMaintenanceGateMiddleware
{
    private readonly RequestDelegate _next;

    public SharedMaintenanceGateMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context, IDesktopMaintenanceState maintenance)
    {
        // Resolved per request from InvokeAsync, not the constructor, because this middleware is
        // built once and the maintenance state can change at any time.
        if (maintenance.IsInMaintenance && IsGated(context.Request.Path))
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            // The body is written directly rather than through ApiResponse, so clients detect it
            // by code "DATABASE_MAINTENANCE" and maintenance = true.
            await context.Response.WriteAsJsonAsync(new
            {
                code = "DATABASE_MAINTENANCE",
                message = maintenance.Reason ?? "Unavailable",
                maintenance = true,
            });
            return;
        }

        await _next(context);
    }

    /// <summary>
    /// Everything under /api is gated except the health, version, terminal-update and
    /// desktop/database surfaces; paths outside /api are never gated.
    /// </summary>
    public static bool IsGated(PathString path)
    {
        // Matching is by whole segment, so "/apiary" is not under "/api", but "/api/health/x" is
        // exempt.
        if (path.StartsWithSegments("/health")) return false;
        if (path.StartsWithSegments("/api/health")) return false;
        if (!path.StartsWithSegments("/api")) return false;
        if (path.StartsWithSegments("/api/version")) return false;
        if (path.StartsWithSegments("/api/terminal-update")) return false;
        // Left open so the database maintenance endpoints can still be reached while maintenance
        // blocks everything else.
        if (path.StartsWithSegments("/api/desktop/database")) return false;
        return true;
    }
}
