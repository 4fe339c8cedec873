/*
 * Request-body records for order changes: adding a line, giving a reason, reopening, and sending
 * chosen lines.
 */
using Alnerio.Application.POS.DTOs;

namespace Alnerio.Api.Endpoints;

/// <summary>
/// Only the first three constructor parameters lack defaults; the rest default to null.
/// </summary>
public record AddOrderRequest(Guid ProductId, decimal Quantity, List<OrderModifierRequest> Modifiers, List<OrderRecipeCustomizationRequest>? RecipeCustomizations = null, string? SerialNumber = null, string? Notes = null, Guid? VariantId = null, string? ScaleBarcode = null);

public record ReasonRequest(string Reason);

public record ReopenRequest(string Reason, string? HeldEntities = null);

public record SendOrdersRequest(List<Guid> OrderLineIds);
