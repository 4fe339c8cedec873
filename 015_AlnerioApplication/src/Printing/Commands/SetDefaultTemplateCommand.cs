/*
 * Makes one print template the default for its template type within the current tenant. The
 * handler loads the template by id and tenant, clears IsDefault on the tenant's other templates of
 * the same type with a bulk update, then calls SetDefault on the loaded entity and saves.
 * ExecuteUpdateAsync writes to the database at once, outside the change tracker, so the two writes
 * are separate statements.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Mediation;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Commands;

public record SetDefaultTemplateCommand(Guid Id) : IRequest<PrintTemplateDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
    string IRequireFeature.RequiredFeature => "Printing";
}

public class SetDefaultTemplateCommandHandler : IRequestHandler<SetDefaultTemplateCommand, PrintTemplateDto>
{
    private ICurrentTenantService _tenant;
    private ITenantDbContext _db;
    private ILogger<SetDefaultTemplateCommandHandler> _logger;

    public SetDefaultTemplateCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<SetDefaultTemplateCommandHandler> logger
    )
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<PrintTemplateDto> Handle(SetDefaultTemplateCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Setting print template {TemplateId} as default for tenant {TenantId}",
            request.Id, _tenant.TenantId);

        var template = await _db.PrintTemplates.FirstOrDefaultAsync(
            t => t.Id == request.Id && t.TenantId == _tenant.TenantId,
            ct);
        // A template that belongs to another tenant fails here just like a missing id, and nothing
        // has been written yet.
        if (template == null) throw new NotFoundException(nameof(PrintTemplate), request.Id);

        // Only templates of the same TemplateType lose the flag, so each type keeps its own
        // default; excluding template.Id leaves the chosen row out of the bulk update.
        await _db.PrintTemplates
            .Where(t => t.TenantId == _tenant.TenantId && t.TemplateType == template.TemplateType && t.Id != template.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.IsDefault, false), ct);

        template.SetDefault();
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Print template {TemplateId} set as default for type {TemplateType}", template.Id, template.TemplateType);

        // The DTO is built from the tracked entity, so IsDefault shows the value SetDefault set.
        return new PrintTemplateDto(
            template.Id,
            template.Name,
            template.TemplateType,
            template.Content,
            template.PaperWidth,
            template.IsDefault,
            template.IsActive
        );
    }
}
