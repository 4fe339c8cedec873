using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.Commands;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// A layout correction, deliberately issued as a NEW receipt: correcting a
/// receipt produces ANOTHER issuance and the printed ORIGINAL stays untouched.
///
/// <para>It carries no issuance id, so there is no path from a correction to an
/// existing dispatch's schedule.</para>
/// </summary>
public record PrintReceiptCorrectionCommand(
    Guid TicketId,
    bool ConfirmUnpaidCorrection = false)
    : IRequest<ReprintReceiptResult>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Corrections print a new sales-relevant receipt, so they need the payment permission too.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:receive_payment";
    /// <summary>
    /// Without the Printing feature, no correction receipt can be produced.
    /// </summary>
    string? IRequireFeature.RequiredFeature => "Printing";
}
