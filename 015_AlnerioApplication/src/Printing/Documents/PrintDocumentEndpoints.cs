using System.Collections.Generic;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Documents;

/// <summary>
/// Input for a preview sample line. All fields nullable — the handler supplies
/// representative fallbacks for anything unset so a store can see "1× Coffee 3.0 TND"
/// without configuring a whole sample ticket.
/// </summary>
public sealed record PrintDocumentPreviewLineInput(
    Guid? ProductId = null,
    Guid? CategoryId = null,
    decimal? Quantity = null);

/// <summary>
/// Owner-gated preview query. Renders an in-memory sample ticket through a document's
/// layout atoms and returns the field tree — identical rendering pipeline as live
/// prints, but no Ticket row created, no BootstrapKey side effects. Payments are
/// synthesised internally so `{{payment.*}}` / `{{change.total}}` appear populated.
/// </summary>
public record PreviewPrintDocumentQuery(
    Guid DocumentId,
    Guid? TicketId = null,
    Guid? BranchId = null,
    Guid? DepartmentId = null,
    Guid? TicketTypeId = null,
    Guid? TerminalId = null,
    List<PrintDocumentPreviewLineInput>? Lines = null) : IRequest<PrintDocumentPreviewDto>, IRequirePermission, IRequireFeature
{
    // Settings-manage is the right gate — editor / owner flow. If Cashiers ever need
    // to preview for support, extend the policy map in RbacManager rather than
    // loosening this handler.
    string IRequirePermission.RequiredPermission => "settings:manage";
    /// <summary>
    /// Uses the same "Printing" feature key as ListTillPrintDocumentsQuery, so one feature switch
    /// covers both preview and the till list. The permission differs: settings:manage here,
    /// pos:receive_payment there.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Printing";

    /// <summary>Hard server-side cap — protects against a misbehaving client flooding the render pipeline.</summary>
    public const int MaxSampleLines = 50;
}
