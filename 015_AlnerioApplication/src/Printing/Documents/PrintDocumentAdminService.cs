using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Documents;

/// <summary>
/// Apr 2026 retrofit: returns the list of customisable-mode PrintDocuments the cashier
/// can select from. Whole-ticket-mode documents (BootstrapKey Counter/Kitchen/etc.)
/// are excluded — those receipts auto-fire on specific ticket events and don't make
/// sense as a cashier-selectable "Available Reports" entry. Use the Management
/// Print Format editor to CRUD the full catalogue.
/// </summary>
public sealed record TillPrintDocumentDto(Guid Id, string Name, string? BootstrapKey);

public record ListTillPrintDocumentsQuery : IRequest<List<TillPrintDocumentDto>>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// Gated on the payment permission rather than settings:manage, so cashiers can list documents
    /// at the till.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:receive_payment";
    string IRequireFeature.RequiredFeature => "Printing";
}

public class ListTillPrintDocumentsQueryHandler
    : IRequestHandler<ListTillPrintDocumentsQuery, List<TillPrintDocumentDto>>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    public ListTillPrintDocumentsQueryHandler(ITenantDbContext db, ICurrentTenantService tenant)
    { _db = db; _tenant = tenant; }

    /// <summary>
    /// Returns only this tenant's active "Customisable" documents with no BootstrapKey, so
    /// BootstrapKey is null in every returned DTO. The list is empty when nothing matches.
    /// Read-only, hence AsNoTracking. Sorted by Name so the till list keeps a stable order.
    /// </summary>
    public Task<List<TillPrintDocumentDto>> Handle(ListTillPrintDocumentsQuery request, CancellationToken ct) =>
        _db.PrintDocuments
            .AsNoTracking()
            .Where(d => d.TenantId == _tenant.TenantId && d.IsActive
                     && d.Mode == "Customisable" && d.BootstrapKey == null)
            .OrderBy(d => d.Name)
            .Select(d => new TillPrintDocumentDto(d.Id, d.Name, d.BootstrapKey))
            .ToListAsync(ct);
}
