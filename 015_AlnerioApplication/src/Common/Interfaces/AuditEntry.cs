/*
 * A positional record for one audit event: tenant, user, action, payload and time.
 */
namespace Alnerio.Application.Common.Interfaces;

public record AuditEntry(
    Guid TenantId,
    Guid UserId,
    string Action,
    string Payload,
    DateTime Timestamp);
