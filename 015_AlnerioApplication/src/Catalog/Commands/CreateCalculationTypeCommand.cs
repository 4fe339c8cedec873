/*
 * Creates a calculation type for the current tenant. The handler builds the aggregate with
 * CalculationType.Create, using the tenant id from ICurrentTenantService. It then sets the
 * quick-access flag and the discount cap on the new object, saves it and maps the saved state into
 * a CalculationTypeDto. The validator checks only that the Arabic name is present and that the
 * method, basis and rounding rule hold defined enum values.
 */
using FluentValidation;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

/// <summary>
/// The last three parameters have defaults, so callers may omit them and get a type that is not
/// quick-access, has no discount cap and is not a surcharge.
/// </summary>
public record CreateCalculationTypeCommand(
    string NameAr,
    string NameEn,
    CalculationMethod Method,
    CalculationBasis Basis,
    decimal Rate,
    bool IsTax,
    RoundingRule RoundingRule,
    int SortOrder,
    bool IsQuickAccess = false,
    decimal? MaxDiscountPercent = null,
    bool IsSurcharge = false) : IRequest<CalculationTypeDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Because this is an explicit interface implementation, the permission string can be read only
    /// through IRequirePermission and is not a positional property of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:create";
}

public class CreateCalculationTypeCommandHandler : IRequestHandler<CreateCalculationTypeCommand, CalculationTypeDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<CreateCalculationTypeCommandHandler> _logger;

    public CreateCalculationTypeCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<CreateCalculationTypeCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<CalculationTypeDto> Handle(CreateCalculationTypeCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Creating calculation type {NameAr} for tenant {TenantId}",
            request.NameAr, _tenant.TenantId);

        // The tenant id comes from the tenant service and never from the request, so a caller
        // cannot create a type under another tenant.
        var calcType = CalculationType.Create(
            _tenant.TenantId,
            request.NameAr, request.NameEn,
            request.Method, request.Basis, request.Rate,
            request.IsTax, request.RoundingRule, request.SortOrder,
            request.IsSurcharge);
        // Create does not take these two values, so they are set here, before Add, so that the
        // same SaveChangesAsync stores them.
        calcType.IsQuickAccess = request.IsQuickAccess;
        calcType.MaxDiscountPercent = request.MaxDiscountPercent;

        _db.CalculationTypes.Add(calcType);
        await _db.SaveChangesAsync(ct);

        // This is logged only after SaveChangesAsync returns, so a failed save throws before any
        // success message is written.
        _logger.LogInformation("Calculation type {CalculationTypeId} created", calcType.Id);

        // IsInUse is always false for a newly created type: no ticket references it yet.
        return new CalculationTypeDto(
            calcType.Id, calcType.NameAr, calcType.NameEn,
            calcType.Method, calcType.Basis, calcType.Rate,
            calcType.IsTax, calcType.RoundingRule,
            calcType.SortOrder, calcType.IsActive,
            calcType.IsQuickAccess,
            calcType.MaxDiscountPercent,
            IsInUse: false,
            calcType.IsSurcharge);
    }
}

public class CreateCalculationTypeCommandValidator : AbstractValidator<CreateCalculationTypeCommand>
{
    public CreateCalculationTypeCommandValidator()
    {
        RuleFor(x => x.NameAr)
            .NotEmpty().WithMessage("Arabic calculation type name is required.");

        // IsInEnum rejects a number cast to the enum that matches no named member, such as
        // (CalculationMethod)99, even though the cast itself compiles.
        RuleFor(x => x.Method)
            .IsInEnum().WithMessage("Invalid calculation method.");

        RuleFor(x => x.Basis)
            .IsInEnum().WithMessage("Invalid calculation basis.");

        RuleFor(x => x.RoundingRule)
            .IsInEnum().WithMessage("Invalid rounding rule.");
    }
}
