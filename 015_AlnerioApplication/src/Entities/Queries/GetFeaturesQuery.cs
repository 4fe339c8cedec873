using Alnerio.Application.Entities.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Entities.Queries;

/// <summary>
/// The tenant's feature flags.
/// </summary>
public partial record GetFeaturesQuery : IRequest<List<FeatureFlagDto>>;
