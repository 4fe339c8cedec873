using Alnerio.Domain.Catalog.Pricing;

namespace Alnerio.Application.POS.Services;

/// <summary>One department's catalog context: the department's identity and names, its price list
/// lookup, and its menu membership.</summary>
public sealed record DepartmentCatalog(
    Guid? DepartmentId,
    string? DepartmentNameAr,
    string? DepartmentNameEn,
    PriceListLookup Prices,
    Guid? MenuId,
    MenuMembership Menu);
