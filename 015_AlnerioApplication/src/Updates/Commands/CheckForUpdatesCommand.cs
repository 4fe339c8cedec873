/*
 * Exposes an on-demand update check as a command gated by updates:manage. The handler adds no
 * logic: it passes the token through and returns the update center's check result unchanged.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Updates.Commands;

/// <summary>On-demand "check for updates now" trigger.</summary>
public sealed record CheckForUpdatesCommand : IRequest<CheckResultDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "updates:manage";
}

public sealed class CheckForUpdatesCommandHandler(IUpdateCenter center)
    : IRequestHandler<CheckForUpdatesCommand, CheckResultDto>
{
    public Task<CheckResultDto> Handle(CheckForUpdatesCommand request, CancellationToken ct)
        => center.CheckAsync(ct);
}
