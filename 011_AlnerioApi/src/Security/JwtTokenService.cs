using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.Services;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Alnerio.Api.Security;

/// <summary>
/// The server's signed tokens, all HMAC-SHA256 under the one desktop signing key. Access and device-host tokens
/// are what the bearer handler accepts (<see cref="ApiAudience"/>); the tenant-selection and terminal-registration
/// tokens carry their own audiences, so neither can be presented as an access token.
/// </summary>
public sealed class JwtTokenService : IJwtTokenService
{
    public const string Issuer = "alnerio-server";
    public const string ApiAudience = "alnerio-api";
    public const string SelectionAudience = "alnerio-tenant-selection";
    public const string RegistrationAudience = "alnerio-terminal-registration";

    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan SelectionTokenLifetime = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan DeviceHostTokenLifetime = TimeSpan.FromHours(1);

    private readonly SymmetricSecurityKey _key;
    private readonly SigningCredentials _credentials;
    private readonly TimeProvider _time;
    private readonly JsonWebTokenHandler _handler = new() { MapInboundClaims = false };
    // Without default times, a descriptor with no Expires makes a token with no expiry.
    private readonly JsonWebTokenHandler _noExpiryHandler = new() { MapInboundClaims = false, SetDefaultTimesOnTokenCreation = false };

    public JwtTokenService(string signingKeyBase64, TimeProvider? time = null)
    {
        _key = SigningKey(signingKeyBase64);
        _credentials = new SigningCredentials(_key, SecurityAlgorithms.HmacSha256);
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The key the bearer handler validates with; the desktop secret is Base64 (DesktopJwtSecret).</summary>
    public static SymmetricSecurityKey SigningKey(string signingKeyBase64) =>
        new(Convert.FromBase64String(signingKeyBase64));

    /// <summary>What the bearer handler checks on every API and hub request.</summary>
    public static TokenValidationParameters ValidationParameters(SecurityKey key, string audience = ApiAudience) => new()
    {
        ValidateIssuer = true,
        ValidIssuer = Issuer,
        ValidateAudience = true,
        ValidAudience = audience,
        ValidateIssuerSigningKey = true,
        IssuerSigningKey = key,
        ValidateLifetime = true,
        ClockSkew = TimeSpan.FromSeconds(30),
        NameClaimType = ClaimTypes.Name,
    };

    public string GenerateAccessToken(
        Guid userId, Guid tenantId, Guid? branchId, string email, string fullName,
        Guid? terminalId, Guid? boundPrinterId, Guid sessionId)
    {
        var claims = new Dictionary<string, object>
        {
            [ClaimTypes.NameIdentifier] = userId.ToString(),
            ["tenant_id"] = tenantId.ToString(),
            [ClaimTypes.Email] = email,
            [ClaimTypes.Name] = fullName,
            [AuthSessions.SessionIdClaim] = sessionId.ToString(),
        };
        if (branchId is { } branch) claims["branch_id"] = branch.ToString();
        if (terminalId is { } terminal) claims["terminal_id"] = terminal.ToString();
        if (boundPrinterId is { } printer) claims["bound_printer_id"] = printer.ToString();
        return Create(claims, ApiAudience, AccessTokenLifetime);
    }

    public DateTime GetAccessTokenExpiry() => _time.GetUtcNow().UtcDateTime.Add(AccessTokenLifetime);

    public string GenerateRefreshToken() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(64));

    public string HashRefreshToken(string refreshToken) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(refreshToken)));

    public string GenerateSelectionToken(Guid userId, IReadOnlyList<Guid> tenantIds) =>
        Create(new Dictionary<string, object>
        {
            [ClaimTypes.NameIdentifier] = userId.ToString(),
            ["tenant_ids"] = string.Join(',', tenantIds),
        }, SelectionAudience, SelectionTokenLifetime);

    public (Guid UserId, IReadOnlyList<Guid> TenantIds) ValidateSelectionToken(string token)
    {
        var jwt = Validate(token, SelectionAudience)
            ?? throw new UnauthorizedAccessException("Invalid or expired selection token.");
        var userId = Guid.Parse(jwt.GetClaim(ClaimTypes.NameIdentifier).Value);
        var tenantIds = jwt.GetClaim("tenant_ids").Value
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(Guid.Parse)
            .ToList();
        return (userId, tenantIds);
    }

    /// <summary>
    /// A paired till keeps this token; it does not expire, the terminal's own active flag revokes it.
    /// </summary>
    public string GenerateTerminalRegistrationToken(Guid tenantId, Guid terminalId, Guid? boundPrinterId)
    {
        var claims = new Dictionary<string, object>
        {
            ["tenant_id"] = tenantId.ToString(),
            ["terminal_id"] = terminalId.ToString(),
        };
        if (boundPrinterId is { } printer) claims["bound_printer_id"] = printer.ToString();
        return Create(claims, RegistrationAudience, lifetime: null);
    }

    public (Guid TenantId, Guid TerminalId, Guid? UserId) ValidateTerminalRegistrationToken(string token)
    {
        var jwt = Validate(token, RegistrationAudience)
            ?? throw new UnauthorizedAccessException("Invalid terminal registration token.");
        Guid? userId = jwt.TryGetClaim(ClaimTypes.NameIdentifier, out var user) && Guid.TryParse(user.Value, out var id)
            ? id
            : null;
        return (Guid.Parse(jwt.GetClaim("tenant_id").Value), Guid.Parse(jwt.GetClaim("terminal_id").Value), userId);
    }

    public bool TryValidateTerminalRegistrationToken(string token, out Guid tenantId, out Guid terminalId)
    {
        tenantId = Guid.Empty;
        terminalId = Guid.Empty;
        var jwt = Validate(token, RegistrationAudience);
        return jwt is not null
            && jwt.TryGetClaim("tenant_id", out var tenant) && Guid.TryParse(tenant.Value, out tenantId)
            && jwt.TryGetClaim("terminal_id", out var terminal) && Guid.TryParse(terminal.Value, out terminalId);
    }

    /// <summary>The device-host identity (DeviceHostAuth's claims): purpose, tenant, host = the terminal, branch.</summary>
    public (string Token, DateTime ExpiresAt) GenerateDeviceHostToken(Guid tenantId, Guid terminalId, Guid branchId)
    {
        var token = Create(new Dictionary<string, object>
        {
            ["purpose"] = "device_host",
            ["tenant_id"] = tenantId.ToString(),
            ["host_id"] = Alnerio.Devices.Abstractions.DeviceHostIds.ForTerminal(terminalId),
            ["branch_id"] = branchId.ToString(),
        }, ApiAudience, DeviceHostTokenLifetime);
        return (token, _time.GetUtcNow().UtcDateTime.Add(DeviceHostTokenLifetime));
    }

    private string Create(Dictionary<string, object> claims, string audience, TimeSpan? lifetime)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = Issuer,
            Audience = audience,
            Claims = claims,
            IssuedAt = now,
            NotBefore = now,
            SigningCredentials = _credentials,
        };
        if (lifetime is not { } life)
            return _noExpiryHandler.CreateToken(descriptor);

        descriptor.Expires = now.Add(life);
        return _handler.CreateToken(descriptor);
    }

    private JsonWebToken? Validate(string token, string audience)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var parameters = ValidationParameters(_key, audience);
        // Registration tokens carry no expiry.
        parameters.RequireExpirationTime = audience != RegistrationAudience;
        parameters.ValidateLifetime = audience != RegistrationAudience;
        var result = _handler.ValidateTokenAsync(token, parameters).GetAwaiter().GetResult();
        return result.IsValid ? result.SecurityToken as JsonWebToken : null;
    }
}
