/*
 * Defines a parameterless request for terminals, returning TerminalDto items and declaring
 * "settings:manage" as its required permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Identity.Queries;

public record ListTerminalsQuery : IRequest<List<TerminalDto>>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}
