/*
 * Resends an existing receipt issuance by delegating entirely to ReceiptRecovery.RecoverAsync.
 */
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Issuance;

public class ResendReceiptCommandHandler : IRequestHandler<ResendReceiptCommand, ReceiptIssuanceDto>
{
    private readonly ReceiptRecovery _recovery;
    public ResendReceiptCommandHandler(ReceiptRecovery recovery) => _recovery = recovery;
    /// <summary>
    /// Passes true as the fourth argument, plus the caller's may-have-printed confirmation and
    /// printer id; generation and idempotency key are forwarded as given.
    /// </summary>
    public Task<ReceiptIssuanceDto> Handle(ResendReceiptCommand request, CancellationToken ct)
        => _recovery.RecoverAsync(request.IssuanceId, request.ExpectedGeneration, request.IdempotencyKey, true,
            request.ConfirmMayHavePrinted, request.PrinterId, ct);
}
