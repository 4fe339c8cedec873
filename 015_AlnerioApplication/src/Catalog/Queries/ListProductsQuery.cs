/*
 * Bundles paging and optional filters into a request answered with a paged result of product DTOs.
 */
using Alnerio.Mediation;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Catalog.DTOs;

namespace Alnerio.Application.Catalog.Queries;

/// <summary>
/// Omitted arguments default to page 1 with 20 items and no filters; values are not validated here.
/// </summary>
public record ListProductsQuery(
    int Page = 1,
    int PageSize = 20,
    Guid? CategoryId = null,
    string? Search = null) : IRequest<PagedResult<ProductDto>>;
