using Alnerio.Application.EntityScreens.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.EntityScreens.Queries;

/// <summary>
/// Returns the background image for an entity screen.
/// </summary>
public record GetEntityScreenBackgroundQuery(Guid ScreenId) : IRequest<EntityScreenBackgroundFile>;
