namespace Alnerio.Application.Catalog.Pricing;

/// <summary>
/// One department that uses a menu, listed in the details of an in-use error.
/// </summary>
public sealed record PricingDepartmentRefDto(Guid Id, string NameAr, string NameEn, bool IsActive);
