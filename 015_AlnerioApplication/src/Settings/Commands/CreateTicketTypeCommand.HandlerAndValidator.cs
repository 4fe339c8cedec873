/*
 * Creates a ticket type for the current tenant. The validator checks each field's format and the
 * address/customer rule. The handler runs the checks that need the database: the code must be
 * unique within the tenant, and the required entity type ids must be valid. It then builds the
 * entity, applies the optional required-entity settings, saves it and returns a DTO read back from
 * the saved entity.
 */
using System.Text.RegularExpressions;
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Application.Settings.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Settings.Commands;

public partial record CreateTicketTypeCommand : IRequest<TicketTypeDto>, IRequirePermission, IAuditableCommand;

/// <summary>
/// Uses the injected tenant service for every tenant-scoped query and for the new entity's owner.
/// </summary>
public class CreateTicketTypeCommandHandler : IRequestHandler<CreateTicketTypeCommand, TicketTypeDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<CreateTicketTypeCommandHandler> _logger;

    public CreateTicketTypeCommandHandler(
        ICurrentTenantService tenant, ITenantDbContext db,
        ILogger<CreateTicketTypeCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<TicketTypeDto> Handle(CreateTicketTypeCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Creating ticket type {Code} for tenant {TenantId}", request.Code, _tenant.TenantId);

        // The duplicate check filters on both TenantId and Code, so the same code can exist in
        // different tenants.
        var codeExists = await _db.TicketTypes.AnyAsync(
            t => t.TenantId == _tenant.TenantId && t.Code == request.Code, ct);
        if (codeExists)
            throw new DomainException("TICKET_TYPE_CODE_TAKEN",
                $"A ticket type with code '{request.Code}' already exists.");

        // A null list becomes empty, so both the validation call and SetRequiredEntityTypes
        // receive a non-null collection.
        var required = request.RequiredEntityTypeIds ?? [];
        // This runs before the entity is created, so invalid ids throw before anything is added to
        // the context.
        await TicketTypeRequiredEntityTypeValidation.EnsureValidAsync(
            _db, _tenant.TenantId, required, ct);

        var entity = TicketType.Create(
            _tenant.TenantId,
            request.Code,
            request.NameAr,
            request.NameEn,
            request.Color,
            request.Icon,
            request.ScheduledAtMode,
            request.RequiresCustomer,
            request.RequiresAddress,
            request.SortOrder,
            request.DefaultPrintTemplateId,
            ticketNumeratorId: request.TicketNumeratorId);
        // Required entity types are applied after Create because Create takes no such list.
        entity.SetRequiredEntityTypes(required);

        // The mode is overridden only when the request supplies one; otherwise the value set by
        // the entity stands.
        if (request.RequiredEntitiesMode is not null)
            entity.SetRequiredEntitiesMode(request.RequiredEntitiesMode);

        _db.TicketTypes.Add(entity);
        await _db.SaveChangesAsync(ct);

        // Logged after SaveChangesAsync, so the message is written only once the insert has
        // succeeded.
        _logger.LogInformation("Ticket type {TicketTypeId} created", entity.Id);

        // Every field is read from the entity, not the request, so values the entity sets itself
        // (IsDefault, IsActive, CreatedAt) appear in the response.
        return new TicketTypeDto(entity.Id, entity.Code, entity.NameAr, entity.NameEn,
            entity.Color, entity.Icon, entity.ScheduledAtMode, entity.RequiresCustomer,
            entity.RequiresAddress, entity.DefaultPrintTemplateId, entity.TicketNumeratorId,
            entity.IsDefault, entity.IsActive,
            entity.SortOrder, entity.CreatedAt,
            entity.RequiredEntityTypeIds,
            entity.RequiredEntitiesMode);
    }
}

public class CreateTicketTypeCommandValidator : AbstractValidator<CreateTicketTypeCommand>
{
    /// <summary>
    /// One leading lowercase letter plus 1–30 more characters gives a length of 2–31: "a" fails,
    /// "dine_in" passes, "Dine" fails.
    /// </summary>
    private static readonly Regex SlugPattern = new("^[a-z][a-z0-9_]{1,30}$", RegexOptions.Compiled);
    /// <summary>
    /// '#' followed by exactly six hex digits in either case: "#1A2b3C" passes, "#FFF" fails.
    /// </summary>
    private static readonly Regex HexPattern = new("^#[0-9a-fA-F]{6}$", RegexOptions.Compiled);

    public CreateTicketTypeCommandValidator()
    {
        // Cascade Stop keeps a null or empty code from reaching Regex.IsMatch, which throws on
        // null.
        RuleFor(x => x.Code)
            .Cascade(CascadeMode.Stop)
            .NotEmpty().WithMessage("Code is required.")
            .Must(c => SlugPattern.IsMatch(c))
            .WithMessage("Code must be lowercase, start with a letter, and contain only letters, digits, or underscores (max 31 chars).")
            .WithErrorCode("CODE_SLUG_INVALID");

        RuleFor(x => x.NameAr).NotEmpty().MaximumLength(60);
        RuleFor(x => x.NameEn).NotEmpty().MaximumLength(60);

        // Stop here too, so an empty colour gives only the NotEmpty error and the regex is never
        // run on null.
        RuleFor(x => x.Color)
            .Cascade(CascadeMode.Stop)
            .NotEmpty()
            .Must(c => HexPattern.IsMatch(c))
            .WithMessage("Color must be a 6-digit hex value (#rrggbb).")
            .WithErrorCode("COLOR_HEX_INVALID");

        RuleFor(x => x.Icon).NotEmpty().MaximumLength(40);
        RuleFor(x => x.SortOrder).GreaterThanOrEqualTo(0);

        // Whole-object rule: the only combination it rejects is RequiresAddress true with
        // RequiresCustomer false.
        RuleFor(x => x)
            .Must(x => !x.RequiresAddress || x.RequiresCustomer)
            .WithMessage("A ticket type that requires a delivery address must also require a customer.")
            .WithErrorCode("ADDRESS_REQUIRES_CUSTOMER");
    }
}
