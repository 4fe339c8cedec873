using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Queries;

/// <summary>
/// Query returning the products for the POS product index screen.
/// </summary>
public record ListPosProductIndexQuery() : IRequest<List<ProductDto>>;
