using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Identity.Commands;

/// <summary>
/// Update a Terminal's name and device settings.
/// </summary>
public record UpdateTerminalCommand(
    Guid    TerminalId,
    string  Name,
    Guid?   BoundPrinterId,
    bool?   HasDrawer = null,
    Guid?   DrawerTerminalId = null,
    string? Kind = null,
    bool?   ForceFullscreen = null,
    bool    KeepBoundPrinter = false
) : IRequest<TerminalDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Only callers holding settings:manage may send this; the permission check reads this value.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";

    /// <summary>
    /// Prior name of the terminal, kept for the audit record.
    /// </summary>
    public string? PreviousName { get; set; }
}
