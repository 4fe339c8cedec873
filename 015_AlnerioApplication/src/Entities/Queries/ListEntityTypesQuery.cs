using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Entities.Queries;

/// <summary>
/// List all entity types for current tenant.
/// </summary>
public record ListEntityTypesQuery : IRequest<List<EntityTypeDto>>;
