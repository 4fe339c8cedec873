using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Identity.Queries;

/// <summary>The terminal's kiosk policy, for its boot splash. Auth is the url-token (?t=) the terminal carries —
/// no token → default (not kiosk/closable); an unknown/wrong-tenant token is simply not found = default.</summary>
public record TerminalShellPolicyDto(Guid TerminalId, bool ForceFullscreen, bool CanClose);

/// <summary>
/// A null token is allowed and produces the default policy rather than an error.
/// </summary>
public record GetTerminalShellPolicyQuery(string? RegistrationToken) : IRequest<TerminalShellPolicyDto>;
