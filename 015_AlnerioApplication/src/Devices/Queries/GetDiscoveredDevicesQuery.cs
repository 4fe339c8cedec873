/*
 * Requests the devices one host has discovered and requires the settings:manage permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Devices.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Devices.Queries;

public sealed record GetDiscoveredDevicesQuery(string HostId) : IRequest<HostDiscoveredDto>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}
