/*
 * Asks for the list of hosts, and through IRequirePermission demands the "settings:manage"
 * permission before handling.
 */
using System.Collections.Generic;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Devices.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Devices.Queries;

public sealed record ListHostsQuery
    : IRequest<IReadOnlyList<HostDto>>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}
