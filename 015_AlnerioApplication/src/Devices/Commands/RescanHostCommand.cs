/*
 * Asks for a rescan of the named Devices host, returning a HostDiscoveredDto, and requires
 * settings:manage.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Devices.DTOs;
using Alnerio.Application.Devices.Services;
using Alnerio.Mediation;

namespace Alnerio.Application.Devices.Commands;

public sealed record RescanHostCommand(string HostId)
    : IRequest<HostDiscoveredDto>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}
