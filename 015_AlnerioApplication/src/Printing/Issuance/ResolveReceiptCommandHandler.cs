/*
 * Resolves an existing receipt issuance through ReceiptRecovery.RecoverAsync, sharing its recovery
 * path with resending.
 */
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Issuance;

public class ResolveReceiptCommandHandler : IRequestHandler<ResolveReceiptCommand, ReceiptIssuanceDto>
{
    private readonly ReceiptRecovery _recovery;
    public ResolveReceiptCommandHandler(ReceiptRecovery recovery) => _recovery = recovery;
    /// <summary>
    /// Unlike the resend handler, this passes false for both flags and no printer id, so only
    /// issuance id, generation and idempotency key vary.
    /// </summary>
    public Task<ReceiptIssuanceDto> Handle(ResolveReceiptCommand request, CancellationToken ct)
        => _recovery.RecoverAsync(request.IssuanceId, request.ExpectedGeneration, request.IdempotencyKey, false,
            false, null, ct);
}
