using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using System.Collections.Generic;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Branch-wide (NOT workstation-scoped) list of receipt issues for the Browse-and-Print receipt row. Read-only.
/// </summary>
public record ListReceiptIssuesQuery : IRequest<List<ReceiptIssueDto>>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// No branch or workstation is passed in, so the result spans the branch; the same payment
    /// permission and printing feature gate it.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:receive_payment";
    string IRequireFeature.RequiredFeature => "Printing";
}
