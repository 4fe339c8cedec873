/*
 * Deletes a print template belonging to the current tenant after two guard checks. It loads the
 * template by id and tenant, then rejects it if it is missing or marked default. Next it looks for
 * print documents whose targets still use the template. If any are found, their distinct names go
 * into the error details, sorted, and nothing is removed; otherwise the template is deleted and
 * saved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Commands;

/// <summary>
/// Deletes a non-default print template. Refuses when it is the tenant's default (so another
/// must be set first) or when any print document still targets it.
/// </summary>
public class DeleteTemplateCommandHandler : IRequestHandler<DeleteTemplateCommand>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<DeleteTemplateCommandHandler> _logger;

    public DeleteTemplateCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<DeleteTemplateCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task Handle(DeleteTemplateCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Deleting print template {TemplateId} for tenant {TenantId}", request.Id, _tenant.TenantId);

        // Matching on tenant as well as id means another tenant's template id gives NotFound
        // rather than being deleted.
        var template = await _db.PrintTemplates.FirstOrDefaultAsync(t => t.Id == request.Id && t.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(PrintTemplate), request.Id);
        if (template.IsDefault)
        {
            throw new DomainException("TEMPLATE_IS_DEFAULT", "Cannot delete a default template. Set another template as default first.");
        }

        // Joining targets to documents yields document names, and Distinct collapses several
        // targets on one document, so two targets on the same document give one name.
        var users = await _db.PrintDocumentTargets
            .AsNoTracking()
            .Join(_db.PrintDocuments.AsNoTracking(),
                target => target.DocumentId,
                document => document.Id,
                (target, document) => new { target, document })
            .Where(x => x.target.TenantId == _tenant.TenantId && x.target.TemplateId == template.Id)
            .Select(x => x.document.Name)
            .Distinct()
            .ToListAsync(ct);
        if (users.Count > 0)
        {
            throw new DomainException("PRINT_TEMPLATE_IN_USE", "A print document prints with this template; change those targets first.")
            {
                Details = new { documents = users.OrderBy(n => n).ToArray() }
            };
        }

        // Remove only marks the entity in the context; SaveChangesAsync performs the delete.
        _db.PrintTemplates.Remove(template);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Print template {TemplateId} deleted", request.Id);
    }
}
