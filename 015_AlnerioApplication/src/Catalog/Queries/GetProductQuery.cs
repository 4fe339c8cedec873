/*
 * Requests the product identified by ProductId, answered with a ProductDto.
 */
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Queries;

public record GetProductQuery(Guid ProductId) :
    IRequest<ProductDto>;
