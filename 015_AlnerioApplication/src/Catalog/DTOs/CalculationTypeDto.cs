/*
 * Immutable record holding a calculation type's names, method, basis, rate, rounding rule, sort
 * order and status flags.
 */
using Alnerio.Domain.Catalog.Enums;

namespace Alnerio.Application.Catalog.DTOs;

/// <summary>
/// IsInUse and IsSurcharge default to false when callers omit them.
/// </summary>
public record CalculationTypeDto(
    Guid Id,
    string NameAr,
    string? NameEn,
    CalculationMethod Method,
    CalculationBasis Basis,
    decimal Rate,
    bool IsTax,
    RoundingRule RoundingRule,
    int SortOrder,
    bool IsActive,
    bool IsQuickAccess,
    decimal? MaxDiscountPercent,
    bool IsInUse = false,
    bool IsSurcharge = false);
