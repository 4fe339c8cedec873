namespace Alnerio.Application.Common.Interfaces;

/// <summary>Writes one audit trail entry.</summary>
public interface IAuditLogger
{
    Task LogAsync(AuditEntry entry, CancellationToken ct = default);
}
