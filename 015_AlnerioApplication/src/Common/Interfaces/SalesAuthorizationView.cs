/*
 * A record pairing a sales authorization decision with an optional reason code and UTC times.
 */
namespace Alnerio.Application.Common.Interfaces;

public sealed record SalesAuthorizationView(
    SalesAuthorizationDecision Decision,
    string? ReasonCode,
    DateTime? BlockedSinceUtc,
    DateTime? ExpiresAtUtc);
