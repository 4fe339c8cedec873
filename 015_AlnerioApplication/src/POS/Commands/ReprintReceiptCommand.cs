using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Reprints an issued receipt. `IssuanceId = null` means the ticket's customer
/// receipt; a set value names one specific issuance of that ticket.
/// </summary>
/// <remarks>
/// Scope defaults to ThisTill and Content to AsPrinted. ConfirmManyJobs skips the
/// shop behaviour's confirmation threshold for an AsConfigured copy.
/// </remarks>
public record ReprintReceiptCommand(
    Guid TicketId,
    Guid? IssuanceId = null,
    string? Scope = null,
    string? Content = null,
    bool ConfirmManyJobs = false) : IRequest<ReprintReceiptResult>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Reprinting needs the same permission as taking payment; the key is written here as a literal
    /// string.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:receive_payment";
}

/// <summary>
/// JobCount is how many print jobs were produced; Kind and IssuanceId describe the issuance that
/// was made.
/// </summary>
public record ReprintReceiptResult(
    Guid TicketId,
    int JobCount,
    bool QueuedHostOffline = false,
    string? Kind = null,
    Guid? IssuanceId = null);
