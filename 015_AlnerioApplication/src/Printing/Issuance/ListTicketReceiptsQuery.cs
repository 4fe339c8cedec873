using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Mediation;
using System.Collections.Generic;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Sale-scoped receipt-chain slice for the Browse-and-Print receipt row's latest-document chip. Read-only.
/// </summary>
public partial record ListTicketReceiptsQuery(Guid TicketId)
    : IRequest<List<ReceiptIssuanceDto>>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// Explicit implementation keeps the permission off the public record shape; only code that
    /// sees it as IRequirePermission reads it, and listing a chain needs the same payment
    /// permission as taking payment.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:receive_payment";
    string IRequireFeature.RequiredFeature => "Printing";
}
