using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Uncertain resolution, stamped with the exact
/// <paramref name="ExpectedGeneration"/> the operator observed.
///
/// <para><c>RequiredPermission</c> is the universal payment-decision gate for a
/// sales-relevant receipt, so the authorize metadata is always present.</para>
/// </summary>
public record ResolveReceiptCommand(
    Guid IssuanceId,
    int ExpectedGeneration,
    string IdempotencyKey) : IRequest<ReceiptIssuanceDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Settling an Uncertain print uses the same gate as resend, so one permission covers every
    /// receipt decision.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:receive_payment";
    /// <summary>
    /// Resolution depends on the Printing feature, like its siblings.
    /// </summary>
    string? IRequireFeature.RequiredFeature => "Printing";
}
