using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.Commands;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Issuance;

// ═══════════════════════════════════════════════════
// Ready-made printables (Refund slip + Return document).
// ═══════════════════════════════════════════════════

/// <summary>
/// Reprints a refund slip for a refund payment on a ticket.
/// </summary>
public record PrintRefundSlipCommand(Guid TicketId, Guid PaymentId)
    : IRequest<ReprintReceiptResult>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Reprinting a refund slip needs the same permission as taking a payment, and it is withheld
    /// from tenants without the Printing feature.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:receive_payment";
    string IRequireFeature.RequiredFeature => "Printing";
}

/// <summary>
/// Reprints the return document for a return.
/// </summary>
public record PrintReturnDocumentCommand(Guid ReturnId)
    : IRequest<ReprintReceiptResult>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Shares the refund slip's permission and feature, so any user who can reprint one can reprint
    /// the other.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:receive_payment";
    string IRequireFeature.RequiredFeature => "Printing";
}
