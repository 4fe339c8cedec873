using System.Text.Json.Serialization;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Identity.Commands;

/// <summary>
/// Pairs a Printing Application instance (a "terminal") running on the same machine as the
/// Alnerio Management App.
/// </summary>
public partial record PairLocalTerminalCommand(
    string TerminalName,
    string MachineKey
) : IRequest<PairTerminalResponse>, IAnonymousRequest, IAuditableCommand, IAuditTenantOverride
{
    /// <summary>
    /// Left out of JSON binding so the caller cannot set it; it is settable after construction,
    /// unlike the positional properties.
    /// </summary>
    [JsonIgnore]
    public Guid? AuditTenantId { get; set; }
}
