/*
 * Creates a print template scoped to the current tenant. The command record carries the requested
 * fields and declares the permission and feature it needs. The validator checks name, type, paper
 * width and content before the handler runs. The handler rejects a name the tenant already uses,
 * saves the entity and returns it as a DTO. A save failure caused by a concurrent insert of the
 * same name is reported as that same validation error.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ValidationException = Alnerio.Application.Common.Exceptions.ValidationException;

namespace Alnerio.Application.Printing.Commands;

public record CreateTemplateCommand(string Name, string TemplateType, string Content, int PaperWidth)
    : IRequest<PrintTemplateDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
    string IRequireFeature.RequiredFeature => "Printing";
}

public class CreateTemplateCommandValidator : AbstractValidator<CreateTemplateCommand>
{
    public CreateTemplateCommandValidator()
    {
        RuleFor(x => x.Name)
            .NotEmpty().WithMessage("Template name is required.")
            .MaximumLength(200).WithMessage("Template name must not exceed 200 characters.")
            .Must(n => !InternalTemplates.IsReserved(n)).WithMessage("This template name is reserved.")
            .WithErrorCode("TEMPLATE_NAME_RESERVED");

        RuleFor(x => x.TemplateType)
            .Must(t => TemplateTypes.All.Contains(t))
            .WithMessage($"Template type must be one of: {string.Join(", ", TemplateTypes.All)}.")
            .WithErrorCode("TEMPLATE_TYPE_INVALID");

        RuleFor(x => x.PaperWidth)
            .Must(w => w is 58 or 72 or 80)
            .WithMessage("Paper width must be 58, 72, or 80.")
            .WithErrorCode("PAPER_WIDTH_INVALID");

        RuleFor(x => x.Content)
            .NotEmpty().WithMessage("Template content is required.");

        // Adds a shared rule on Content that also reads PaperWidth, so the same content can pass
        // at one width and fail at another.
        TemplateContentValidation.QrSizeFitsThePage(RuleFor(x => x.Content), x => x.PaperWidth);
    }
}

public class CreateTemplateCommandHandler : IRequestHandler<CreateTemplateCommand, PrintTemplateDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<CreateTemplateCommandHandler> _logger;

    public CreateTemplateCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<CreateTemplateCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<PrintTemplateDto> Handle(CreateTemplateCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Creating print template {Name} for tenant {TenantId}", request.Name, _tenant.TenantId);

        // Uniqueness is per tenant: the same name under another TenantId does not count. The query
        // is read-only, so no entities are tracked.
        var exists = await _db.PrintTemplates.AsNoTracking().AnyAsync(t => t.TenantId == _tenant.TenantId && t.Name == request.Name, ct);
        if (exists)
            throw new ValidationException("name", $"A print template named '{request.Name}' already exists.");

        var template = PrintTemplate.Create(_tenant.TenantId, request.Name, request.TemplateType, request.Content, request.PaperWidth);
        _db.PrintTemplates.Add(template);
        // Another request can insert the same name between the check above and this save. The
        // catch re-queries so that race surfaces as the usual duplicate-name error.
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException)
        {
            if (await _db.PrintTemplates.AsNoTracking().AnyAsync(t => t.TenantId == _tenant.TenantId && t.Name == request.Name, ct))
                throw new ValidationException("name", $"A print template named '{request.Name}' already exists.");
            // Any other update failure is rethrown unchanged, keeping its original stack trace.
            throw;
        }

        _logger.LogInformation("Print template {TemplateId} created with name {Name}", template.Id, template.Name);

        // IsDefault and IsActive come from the created entity, not from the request.
        return new PrintTemplateDto(template.Id, template.Name, template.TemplateType, template.Content, template.PaperWidth, template.IsDefault, template.IsActive);
    }
}
