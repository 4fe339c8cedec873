/*
 * Updates one calculation type that belongs to the current tenant. The command record carries the
 * new values, and the validator checks their ranges. The handler loads the entity filtered by both
 * Id and tenant, applies the base settings and then the extended settings, saves, and returns a
 * DTO built from the saved entity. Optional fields left null keep the entity's stored values. The
 * command declares "catalog:edit" as its required permission and is marked as auditable.
 */
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Mediation;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

/// <summary>
/// The nullable extended properties mean "leave unchanged" when null. Name, rate, tax flag and sort
/// order are always overwritten.
/// </summary>
public record UpdateCalculationTypeCommand(
    Guid Id,
    string NameAr,
    string NameEn,
    decimal Rate,
    bool IsTax,
    int SortOrder,
    // Extended properties (optional)
    bool? IsQuickAccess = null,
    decimal? MaxDiscountPercent = null,
    bool? IsSurcharge = null,
    Domain.Catalog.Enums.CalculationMethod? Method = null,
    Domain.Catalog.Enums.CalculationBasis? Basis = null,
    Domain.Catalog.Enums.RoundingRule? RoundingRule = null
) : IRequest<CalculationTypeDto>, IRequirePermission, Common.Interfaces.IAuditableCommand
{
    /// <summary>
    /// Explicit interface implementation, so the permission string is reachable only through
    /// IRequirePermission and not as a public record member.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:edit";
}

public class UpdateCalculationTypeCommandHandler
    : IRequestHandler<UpdateCalculationTypeCommand, CalculationTypeDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<UpdateCalculationTypeCommandHandler> _logger;

    public UpdateCalculationTypeCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<UpdateCalculationTypeCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<CalculationTypeDto> Handle(
        UpdateCalculationTypeCommand request,
        CancellationToken ct)
    {
        _logger.LogInformation("Updating calculation type {CalculationTypeId} for tenant {TenantId}",
            request.Id, _tenant.TenantId);

        // Filtering by TenantId as well as Id means an Id owned by another tenant raises the same
        // NotFoundException as an Id that does not exist.
        var calcType = await _db.CalculationTypes
            .FirstOrDefaultAsync(c => c.Id == request.Id && c.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Domain.Catalog.Aggregates.CalculationType), request.Id);

        // Update base properties
        calcType.Update(request.NameAr, request.NameEn, request.Rate, calcType.IsActive);
        
        // Update extended properties
        calcType.Configure(
            method: request.Method ?? calcType.Method,
            basis: request.Basis ?? calcType.Basis,
            roundingRule: request.RoundingRule ?? calcType.RoundingRule,
            rate: request.Rate,
            isTax: request.IsTax,
            isSurcharge: request.IsSurcharge ?? calcType.IsSurcharge
        );
        
        // SortOrder is assigned unconditionally, unlike the optional fields below.
        calcType.SortOrder = request.SortOrder;
        
        if (request.IsQuickAccess.HasValue)
            calcType.IsQuickAccess = request.IsQuickAccess.Value;
            
        // Because null means "keep", this command cannot clear MaxDiscountPercent back to null
        // once it has been set.
        if (request.MaxDiscountPercent.HasValue)
            calcType.MaxDiscountPercent = request.MaxDiscountPercent;

        // The entity was loaded through the same context, so this single save persists every
        // change made above.
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Calculation type {CalculationTypeId} updated", calcType.Id);

        // Values are read back from the entity, so the response shows the merged result. For
        // example, a null Method returns the stored method.
        return new CalculationTypeDto(
            calcType.Id,
            calcType.NameAr,
            calcType.NameEn,
            calcType.Method,
            calcType.Basis,
            calcType.Rate,
            calcType.IsTax,
            calcType.RoundingRule,
            calcType.SortOrder,
            calcType.IsActive,
            calcType.IsQuickAccess,
            calcType.MaxDiscountPercent,
            false,
            calcType.IsSurcharge
        );
    }
}

public class UpdateCalculationTypeCommandValidator : AbstractValidator<UpdateCalculationTypeCommand>
{
    public UpdateCalculationTypeCommandValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty().WithMessage("Calculation type ID is required.");

        RuleFor(x => x.NameAr)
            .NotEmpty().WithMessage("Arabic name is required.");

        RuleFor(x => x.NameEn)
            .NotEmpty().WithMessage("English name is required.");

        RuleFor(x => x.Rate)
            .GreaterThan(0).WithMessage("Rate must be greater than zero.");

        RuleFor(x => x.SortOrder)
            .GreaterThanOrEqualTo(0).WithMessage("Sort order must be zero or greater.");

        // The range check runs only when a value is supplied. For example, 0 and 100 pass, but
        // 100.5 fails.
        RuleFor(x => x.MaxDiscountPercent)
            .InclusiveBetween(0, 100).WithMessage("Max discount percent must be between 0 and 100.")
            .When(x => x.MaxDiscountPercent.HasValue);
    }
}
