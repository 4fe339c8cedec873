using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.Commands;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Documents;

/// <summary>
/// Prints one document for a ticket, as a one-shot job.
/// </summary>
/// <param name="ConfirmManyJobs">
/// Confirms printing when the number of jobs exceeds <see cref="ConfirmJobsAbove"/>.
/// </param>
/// <param name="ConfirmUnpaidCorrection">
/// Confirms a correction of an unpaid bill.
/// </param>
public record PrintTicketDocumentCommand(
        Guid TicketId, Guid DocumentId,
        bool ConfirmManyJobs = false,
        bool ConfirmUnpaidCorrection = false)
    : IRequest<ReprintReceiptResult>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Jobs above this count need ConfirmManyJobs, so four jobs print unasked and five need
    /// confirmation.
    /// </summary>
    public const int ConfirmJobsAbove = 4;

    /// <summary>
    /// Printing a ticket document requires the payment permission, not a separate print permission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:receive_payment";
}
