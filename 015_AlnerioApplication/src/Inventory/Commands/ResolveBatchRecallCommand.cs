using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory.Entities;

namespace Alnerio.Application.Inventory.Commands;


/// <summary>
/// Resolves a batch recall, recording the resolving user ID and
/// optional notes for the audit trail.
/// </summary>
public record ResolveBatchRecallCommand(
    Guid RecallId,
    string? Notes = null) : IRequest<BatchRecallDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Guards resolution behind the pharmacy management permission and the Pharmacy feature flag.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pharmacy:manage";
    string IRequireFeature.RequiredFeature => "Pharmacy";
}
