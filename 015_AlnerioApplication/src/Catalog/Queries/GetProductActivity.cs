using System;
using System.Collections.Generic;
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Queries;

/// <summary>
/// One product's sold-activity totals over a trailing window of days. <c>Quantities</c>
/// carries one row per measurement unit.
/// </summary>
public sealed record ProductActivityQuantityDto(
    string UnitCode, decimal Quantity, int? MinutesSold);

/// <summary>
/// From and To bound the window; Revenue is a single total in Currency.
/// </summary>
public sealed record ProductActivityDto(
    Guid ProductId,
    DateOnly From,
    DateOnly To,
    decimal Revenue,
    string Currency,
    IReadOnlyList<ProductActivityQuantityDto> Quantities);

// It rolls sales up, so it carries the reports permission.
public sealed record GetProductActivityQuery(Guid ProductId, int Days)
    : IRequest<ProductActivityDto>, IRequirePermission
{
    /// <summary>
    /// Guarded by the reports permission rather than the catalog one used for editing rules.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:view";
}

public sealed class GetProductActivityQueryValidator : AbstractValidator<GetProductActivityQuery>
{
    public GetProductActivityQueryValidator()
    {
        // Both ends are inclusive: 1 and 366 pass, 0 and 367 fail, so a leap year fits.
        RuleFor(q => q.Days).InclusiveBetween(1, 366);
    }
}
