/*
 * Response shapes for menu queries: the summary carries only category and product counts, while
 * the full menu carries the id lists themselves.
 */
namespace Alnerio.Application.Catalog.Pricing;

public sealed record MenuSummaryDto(
    Guid Id,
    string NameAr,
    string NameEn,
    int CategoryCount,
    int ProductCount,
    IReadOnlyList<PricingDepartmentRefDto> Departments);

public sealed record MenuDto(
    Guid Id,
    string NameAr,
    string NameEn,
    IReadOnlyList<Guid> CategoryIds,
    IReadOnlyList<Guid> ProductIds,
    IReadOnlyList<PricingDepartmentRefDto> Departments);
