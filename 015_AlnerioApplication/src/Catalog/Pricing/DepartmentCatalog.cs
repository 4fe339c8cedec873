/*
 * Data shapes for reading a department's catalog: a query by department id returns its optional
 * price list and menu ids, price rows per product (optionally per variant or modifier) and menu
 * contents.
 */
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Pricing;

public sealed record DepartmentPriceDto(Guid ProductId, Guid? VariantId, Guid? ModifierId, decimal Price);
public sealed record DepartmentMenuDto(IReadOnlyList<Guid> ProductIds, IReadOnlyList<Guid> CategoryIds);
public sealed record DepartmentCatalogDto(Guid DepartmentId, Guid? PriceListId, Guid? MenuId,
    IReadOnlyList<DepartmentPriceDto> Prices, DepartmentMenuDto Menu);

public sealed record GetDepartmentCatalogQuery(Guid DepartmentId) : IRequest<DepartmentCatalogDto>;
