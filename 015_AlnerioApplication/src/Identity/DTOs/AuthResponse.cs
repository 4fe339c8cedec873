using System;

namespace Alnerio.Application.Identity.DTOs;

/// <summary>
/// Returned by login/refresh. <c>AccessToken</c> is a short-lived JWT; the client is
/// expected to keep it in memory only and send it as <c>Authorization: Bearer …</c>.
/// <c>RefreshToken</c> is opaque and tied to the same device the login was requested
/// from — replay it through <see cref="Alnerio.Application.Identity.Commands.RefreshToken.RefreshTokenCommand"/>.
/// <c>TerminalRevoked</c> is reported on login only — it's true when the supplied
/// (DeviceFingerprint, LicenseKey) pair matched a terminal that this admin had
/// explicitly revoked, in which case the SPA should immediately redirect to the
/// "you don't have access" screen and never reload privileged shell content.
/// <c>TerminalIsPrintHost</c> is <c>true</c> when the request came from the host
/// terminal — i.e. the registered terminal of the single license that carries an
/// API facility. The SPA uses it to trigger first-run auto-install of the print
/// driver fleet.
/// </summary>
public record AuthResponse(
    string AccessToken,
    string RefreshToken,
    DateTime ExpiresAt,
    UserDto User,
    bool TerminalRevoked = false,
    bool TerminalIsPrintHost = false);
