using Alnerio.Domain.Common.Interfaces;
using Alnerio.Devices.Abstractions;

namespace Alnerio.Domain.Devices.Common;

/// <summary>
/// Common surface of every physical POS hardware device, so the devices
/// page lists and retires them through one contract.
/// </summary>
public interface IPhysicalDevice : ITenantScoped
{
    Guid Id { get; }
    /// <summary>
    /// Declared again as get-only, hiding the settable member of ITenantScoped.
    /// </summary>
    Guid TenantId { get; }
    Guid BranchId { get; }
    /// <summary>
    /// The host and connection details identify where the device is reached.
    /// </summary>
    string HostId { get; }
    DeviceConnectionKind ConnectionKind { get; }
    string ConnectionTarget { get; }
    bool IsActive { get; }
}
