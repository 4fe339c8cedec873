/*
 * Validates and applies an update to one ticket type of the current tenant. The validator checks
 * each field's shape and that an address requirement implies a customer requirement. The handler
 * loads the type with its required entity types, scoped to the tenant, and applies the core
 * fields. It then applies numerator, required entity types and mode only when supplied, saves
 * once, and maps the entity back to a DTO.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Application.Settings.Services;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Alnerio.Application.Settings.Commands;

public class UpdateTicketTypeCommandValidator : AbstractValidator<UpdateTicketTypeCommand>
{
    /// <summary>
    /// "#1A2b3C" matches, while "#fff" or "1a2b3c" fail.
    /// </summary>
    private static readonly Regex HexPattern = new("^#[0-9a-fA-F]{6}$", RegexOptions.Compiled);

    public UpdateTicketTypeCommandValidator()
    {
        RuleFor(x => x.Id).NotEmpty();
        RuleFor(x => x.NameAr).NotEmpty().MaximumLength(60);
        RuleFor(x => x.NameEn).NotEmpty().MaximumLength(60);
        // Stop cascade keeps the Must check from running when Color is null or empty, so the
        // null-forgiving IsMatch call only sees non-empty strings.
        RuleFor(x => x.Color).Cascade(CascadeMode.Stop).NotEmpty()
            .Must(c => HexPattern.IsMatch(c!))
            .WithMessage("Color must be a 6-digit hex value (#rrggbb).")
            .WithErrorCode("COLOR_HEX_INVALID");
        RuleFor(x => x.Icon).NotEmpty().MaximumLength(40);
        RuleFor(x => x.SortOrder).GreaterThanOrEqualTo(0);

        // Whole-object rule: RequiresAddress true with RequiresCustomer false fails, and the other
        // three combinations pass.
        RuleFor(x => x)
            .Must(x => !x.RequiresAddress || x.RequiresCustomer)
            .WithMessage("A ticket type that requires a delivery address must also require a customer.")
            .WithErrorCode("ADDRESS_REQUIRES_CUSTOMER");
    }
}

public class UpdateTicketTypeCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<UpdateTicketTypeCommandHandler> logger) : IRequestHandler<UpdateTicketTypeCommand, TicketTypeDto>
{
    public async Task<TicketTypeDto> Handle(UpdateTicketTypeCommand request, CancellationToken ct)
    {
        logger.LogInformation("Updating ticket type {TicketTypeId} for tenant {TenantId}", request.Id, tenant.TenantId);

        // Filtering on TenantId makes an id from another tenant throw NotFound. Include loads the
        // collection that SetRequiredEntityTypes later replaces.
        var type = await db.TicketTypes.Include(t => t.RequiredEntityTypes)
            .FirstOrDefaultAsync(t => t.Id == request.Id && t.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException("TicketType", request.Id);

        type.Update(request.NameAr, request.NameEn, request.Color, request.Icon, request.ScheduledAtMode,
            request.RequiresCustomer, request.RequiresAddress, request.SortOrder, request.DefaultPrintTemplateId);

        // Only applied when the caller explicitly supplied the value (including an explicit null).
        if (request.TicketNumeratorIdProvided)
            type.SetNumerator(request.TicketNumeratorId);

        // Required entity types are tenant-safe (set from ids validated against the current tenant).
        if (request.RequiredEntityTypeIds is not null)
        {
            // If this check throws, SaveChangesAsync is never reached, so the earlier Update call
            // is not persisted.
            await TicketTypeRequiredEntityTypeValidation.EnsureValidAsync(db, tenant.TenantId, request.RequiredEntityTypeIds, ct);
            type.SetRequiredEntityTypes(request.RequiredEntityTypeIds);
        }
        // RequiredEntitiesMode: only applied when the caller explicitly supplied it.
        if (request.RequiredEntitiesMode is not null)
            type.SetRequiredEntitiesMode(request.RequiredEntitiesMode);

        // One save commits the core fields, numerator and entity-type changes together.
        await db.SaveChangesAsync(ct);

        // The DTO is built from the entity after saving, so fields left untouched, such as Code
        // and CreatedAt, keep their stored values.
        return new TicketTypeDto(type.Id, type.Code, type.NameAr, type.NameEn, type.Color, type.Icon,
            type.ScheduledAtMode, type.RequiresCustomer, type.RequiresAddress, type.DefaultPrintTemplateId,
            type.TicketNumeratorId, type.IsDefault, type.IsActive, type.SortOrder, type.CreatedAt,
            type.RequiredEntityTypeIds, type.RequiredEntitiesMode);
    }
}
