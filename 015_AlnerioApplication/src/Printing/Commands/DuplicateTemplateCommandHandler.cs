/*
 * Makes a copy of one of the current tenant's print templates under a name that is free within
 * that tenant, then returns the new template as a DTO. The source is read without tracking and
 * scoped to the tenant. The name is either the caller's trimmed name or the source name plus "
 * (Copy)", and a numbered suffix is added when needed. A new entity is then created from the
 * source's type, content and width, and saved.
 */
using FluentValidation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Commands;

public partial record DuplicateTemplateCommand;

public class DuplicateTemplateCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    Microsoft.Extensions.Logging.ILogger<DuplicateTemplateCommandHandler> logger)
    : IRequestHandler<DuplicateTemplateCommand, PrintTemplateDto>
{
    public async Task<PrintTemplateDto> Handle(DuplicateTemplateCommand request, CancellationToken ct)
    {
        logger.LogInformation(
            "Duplicating print template {TemplateId} for tenant {TenantId}",
            request.Id, tenant.TenantId);

        // Both id and tenant must match, so another tenant's template gives the same
        // NotFoundException as an unknown id.
        var original = await db.PrintTemplates.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == request.Id && t.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(PrintTemplate), request.Id);

        // Explicit name takes precedence; otherwise append " (Copy)" and resolve collisions.
        var baseName = string.IsNullOrWhiteSpace(request.Name)
            ? $"{original.Name} (Copy)"
            : request.Name.Trim();

        // Cutting the base name at 190 characters leaves room for the numbered suffix; for
        // example, 190 characters plus " (12)" is 195.
        if (baseName.Length > 190)
            baseName = baseName[..190];

        // Any name that could clash with the base name or with "base (n)" starts with the base
        // name, so only those names are fetched. Membership is then tested in memory with
        // List.Contains.
        var existingNames = await db.PrintTemplates.AsNoTracking()
            .Where(t => t.TenantId == tenant.TenantId && t.Name.StartsWith(baseName))
            .Select(t => t.Name)
            .ToListAsync(ct);

        var candidate = baseName;
        // If "Receipt (Copy)" and "Receipt (Copy) (2)" are taken, the loop tries the base, then
        // "(2)", and stops at "Receipt (Copy) (3)".
        for (var n = 2; existingNames.Contains(candidate); n++)
            candidate = $"{baseName} ({n})";

        // The copy is created with isDefault false, so it never takes the default role from the
        // source.
        var duplicate = PrintTemplate.Create(
            tenant.TenantId,
            candidate,
            original.TemplateType,
            original.Content,
            original.PaperWidth,
            isDefault: false);

        db.PrintTemplates.Add(duplicate);
        await db.SaveChangesAsync(ct);

        logger.LogInformation(
            "Print template {TemplateId} duplicated as {NewTemplateId}",
            request.Id, duplicate.Id);

        return new PrintTemplateDto(
            duplicate.Id,
            duplicate.Name,
            duplicate.TemplateType,
            duplicate.Content,
            duplicate.PaperWidth,
            duplicate.IsDefault,
            duplicate.IsActive);
    }
}
