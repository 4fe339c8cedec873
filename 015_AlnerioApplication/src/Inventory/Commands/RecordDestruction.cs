/*
 * Defines the request to record destroyed stock from one batch and the log record it returns,
 * marked with feature, permission and audit interfaces.
 */
#nullable disable
using System;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Commands;

public record RecordDestructionCommand(
    Guid BatchStockId,
    decimal Quantity,
    string DestructionMethod,
    string Reason,
    string WitnessName = null,
    Guid? WitnessUserId = null,
    Guid? BatchRecallId = null,
    string Notes = null)
    : IRequest<DestructionLogDto>, IRequireFeature, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicit implementations keep these requirement strings off the record's public members;
    /// they are reachable only through the interfaces.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Pharmacy";
    string IRequirePermission.RequiredPermission => "pharmacy:manage";
}

/// <summary>
/// DestroyedByUserId and DestroyedAt have no matching command parameters.
/// </summary>
public record DestructionLogDto(
    Guid Id,
    Guid BatchStockId,
    Guid InventoryItemId,
    string BatchNumber,
    decimal QuantityDestroyed,
    string DestructionMethod,
    string Reason,
    Guid? BatchRecallId,
    Guid DestroyedByUserId,
    string WitnessName,
    DateTime DestroyedAt,
    string Notes);
