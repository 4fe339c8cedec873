using Alnerio.Application.Common.Behaviors;
using Alnerio.Domain.POS.Enums;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Queries;

/// <summary>
/// Predicts a ticket's before/after balance for a given adhoc payment amount.
/// </summary>
public record GetPaymentPreviewQuery(Guid TicketId, string PaymentMethodId, decimal Amount) : IRequest<PaymentPreviewDto>, IRequirePermission
{
    /// <summary>
    /// Callers must hold this permission before the preview runs.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:receive_payment";
}
