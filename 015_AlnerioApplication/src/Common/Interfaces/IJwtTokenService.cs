/*
 * Declares five token kinds: access and refresh tokens, a selection token listing the tenants to
 * choose from, a terminal registration token, and a device host token returned with its expiry.
 */
namespace Alnerio.Application.Common.Interfaces;

/// <summary>Issues and validates the server's signed tokens.</summary>
public interface IJwtTokenService
{
    string GenerateAccessToken(
        Guid userId, Guid tenantId, Guid? branchId, string email, string fullName,
        Guid? terminalId, Guid? boundPrinterId, Guid sessionId);

    DateTime GetAccessTokenExpiry();

    string GenerateRefreshToken();

    string HashRefreshToken(string refreshToken);

    string GenerateSelectionToken(Guid userId, IReadOnlyList<Guid> tenantIds);

    (Guid UserId, IReadOnlyList<Guid> TenantIds) ValidateSelectionToken(string token);

    string GenerateTerminalRegistrationToken(Guid tenantId, Guid terminalId, Guid? boundPrinterId);

    (Guid TenantId, Guid TerminalId, Guid? UserId) ValidateTerminalRegistrationToken(string token);

    /// <summary>
    /// Reports failure through the bool and yields only tenant and terminal, not the user id that
    /// the tuple form returns.
    /// </summary>
    bool TryValidateTerminalRegistrationToken(string token, out Guid tenantId, out Guid terminalId);

    (string Token, DateTime ExpiresAt) GenerateDeviceHostToken(Guid tenantId, Guid terminalId, Guid branchId);
}
