using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Devices.Commands;

/// <summary>
/// Issues a host JWT scoped to the terminal's tenant. The host presents its raw
/// registration token (HostRegistration.RawToken); the handler hashes it, looks up the
/// registration, and issues the JWT from the stored identity fields. Marked
/// IAnonymousRequest so the anonymous host path can reach it.
/// </summary>
public record IssueHostTokenCommand(
    string RegistrationToken
) : IRequest<HostTokenDto>, IAnonymousRequest;
