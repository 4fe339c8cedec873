using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Re-previews a stored receipt issuance by its id. Read-only.
/// </summary>
public record GetReceiptPreviewQuery(Guid IssuanceId)
    : IRequest<TemplatePreviewDto>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// Re-previewing a stored receipt needs the same payment permission and printing feature as
    /// listing, so this request opens to no wider audience than the list.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:receive_payment";
    string IRequireFeature.RequiredFeature => "Printing";
}
