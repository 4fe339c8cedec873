using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Intent: put <c>Job(Resend)</c> in front of a printer.
///
/// <para>Carries the operator's explicit confirmation that a previous delivery
/// may already have printed.</para>
///
/// <para>Sits on the same universal <c>pos:receive_payment</c> gate as its
/// sibling, so always-present authorize metadata is the uniform form.</para>
/// </summary>
public record ResendReceiptCommand(
    Guid IssuanceId,
    int ExpectedGeneration,
    string IdempotencyKey,
    bool ConfirmMayHavePrinted = false,
    Guid? PrinterId = null) : IRequest<ReceiptIssuanceDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Resend sits on the same payment gate as resolve and correction, so anyone who can settle a
    /// receipt can also reprint it.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:receive_payment";
    /// <summary>
    /// With the Printing feature off, resend is refused along with the other printing intents.
    /// </summary>
    string? IRequireFeature.RequiredFeature => "Printing";
}
