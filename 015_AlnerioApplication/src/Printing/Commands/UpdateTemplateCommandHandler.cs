/*
 * Updates the name, content and paper width of a print template owned by the current tenant, saves
 * it and returns the template's fields as a DTO. A template that does not exist or belongs to
 * another tenant is reported as not found.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Commands;

public partial record UpdateTemplateCommand;

public class UpdateTemplateCommandHandler : IRequestHandler<UpdateTemplateCommand, Alnerio.Application.Printing.DTOs.PrintTemplateDto>
{
	private readonly ICurrentTenantService _tenant;

	private readonly ITenantDbContext _db;

	private readonly ILogger<UpdateTemplateCommandHandler> _logger;

	public UpdateTemplateCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<UpdateTemplateCommandHandler> logger)
	{
		_tenant = tenant;
		_db = db;
		_logger = logger;
	}

	public async Task<Alnerio.Application.Printing.DTOs.PrintTemplateDto> Handle(UpdateTemplateCommand request, CancellationToken ct)
	{
        _logger.LogInformation("Updating print template {TemplateId} for tenant {TenantId}", request.Id, _tenant.TenantId);
		// The tenant filter means an id from another tenant yields the same NotFoundException as a
		// missing id, not a different error.
		var template = await _db.PrintTemplates.FirstOrDefaultAsync((Alnerio.Domain.Printing.Entities.PrintTemplate t) => t.Id == request.Id && t.TenantId == _tenant.TenantId, ct) ?? throw new NotFoundException("PrintTemplate", request.Id);
		// The entity is tracked from the query above, so saving persists whatever UpdateContent
		// changed.
		template.UpdateContent(request.Name, request.Content, request.PaperWidth);
		await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Print template {TemplateId} updated", template.Id);
		// Built from the entity after saving, so it returns the stored values, including default
		// and active flags this command leaves untouched.
		return new Alnerio.Application.Printing.DTOs.PrintTemplateDto(template.Id, template.Name, template.TemplateType, template.Content, template.PaperWidth, template.IsDefault, template.IsActive);
	}
}
