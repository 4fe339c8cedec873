namespace Alnerio.Application.Identity.Commands;

using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

/// <summary>
/// Permanently revokes ONE terminal's device credential — the right response when a
/// single tablet/phone is lost or stolen. Scoped to a single terminal, never the whole
/// device family. Gated by `settings:manage` and audit-logged via IAuditableCommand.
/// </summary>
public record RevokeTerminalCommand(Guid TerminalId, bool ConfirmOpenShift = false)
    : IRequest<Mediation.Unit>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Same permission as pause and resume, keeping device credential control with settings
    /// administrators.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}
