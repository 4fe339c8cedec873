using Alnerio.Domain.POS.Enums;
using System;
using System.Collections.Generic;

namespace Alnerio.Application.POS.DTOs;

// ============================================================================
// Order DTOs - Data Transfer Objects for POS Orders
// ============================================================================

/// <summary>
/// Represents a modifier applied to an order line (DTO).
/// </summary>
public record OrderLineModifierDto(
    Guid ModifierId,
    string NameAr,
    string NameEn,
    decimal PriceAdjustment);

/// <summary>
/// Represents an order line item (DTO).
/// </summary>
public record OrderLineDto(
    Guid Id,
    Guid ProductId,
    string ProductNameAr,
    string ProductNameEn,
    decimal UnitPrice,
    string Currency,
    decimal Quantity,
    decimal TotalPrice,
    OrderLineState State,
    List<OrderLineModifierDto> Modifiers,
    List<OrderRecipeCustomizationDto> RecipeCustomizations,
    string? SerialNumber = null,
    string? BatchNumber = null,
    DateTime? BatchExpiryDate = null,
    decimal? UnitCost = null,
    string? Notes = null,
    DateTime? SentAt = null,
    string UnitCode = "EA",
    Guid? TimerId = null,
    int? TimedMinutes = null);

/// <summary>
/// Request to create an order (for modifiers).
/// </summary>
public record OrderModifierRequest(
    Guid ModifierId,
    string NameAr,
    string NameEn,
    decimal PriceAdjustment);
