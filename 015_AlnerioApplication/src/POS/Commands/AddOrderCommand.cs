/*
 * Defines the mediator request for adding one product line to an open ticket, answered with a
 * TicketDto and tagged through marker interfaces for permission, audit, sale-line and till-write
 * handling.
 */
using System;
using System.Collections.Generic;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Idempotency;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

public record AddOrderCommand(
    Guid TicketId,
    Guid ProductId,
    decimal Quantity,
    List<OrderModifierRequest> Modifiers,
    List<OrderRecipeCustomizationRequest>? RecipeCustomizations = null,
    string? SerialNumber = null,
    string? Notes = null,
    Guid? VariantId = null,
    string? ScaleBarcode = null,
    string? IdempotencyKey = null
) : IRequest<TicketDto>, IRequirePermission, IAuditableCommand, ISaleLineAddingCommand, ITillWriteCommand
{
    /// <summary>
    /// Explicit interface implementation keeps the permission key off the record's public surface,
    /// so it is read only through an IRequirePermission reference.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}
