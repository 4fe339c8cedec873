namespace Alnerio.Application.Devices.DTOs;

/// <summary>
/// The host JWT issued by the RegisterHost flow — one per host. The host presents this as
/// the Bearer credential on every subsequent host request; SyncService uses it to resolve
/// TenantId and HostId from a signed token instead of trusting client-provided values.
/// </summary>
public sealed record HostTokenDto(
    string AccessToken,
    DateTime ExpiresAt,
    Guid TenantId,
    Guid TerminalId,
    Guid BranchId,
    string TerminalName);
