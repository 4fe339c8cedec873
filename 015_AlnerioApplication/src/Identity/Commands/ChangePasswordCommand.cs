using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using System.Text.Json.Serialization;

namespace Alnerio.Application.Identity.Commands;

// ── Command ──

public partial record ChangePasswordCommand(string CurrentPassword, string NewPassword) : IRequest<string>, IAuditableCommand
{
    /// <summary>
    /// The requesting user's own session id, bound server-side rather than
    /// taken from the request body.
    /// JSON-ignored: the client must not be able to supply this id.
    /// </summary>
    [JsonIgnore]
    public Guid? SessionId { get; init; }
}
