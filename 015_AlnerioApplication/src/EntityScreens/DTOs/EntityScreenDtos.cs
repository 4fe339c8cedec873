using System;
using System.Collections.Generic;

namespace Alnerio.Application.EntityScreens.DTOs;

/// <summary>
/// A single tile displayed on an entity screen. Represents an entity instance
/// at a specific position on the screen canvas.
/// </summary>
public record EntityScreenItemDto(
    Guid Id,
    Guid EntityInstanceId,
    string Name,
    string CurrentState,
    int SortOrder,
    double X,
    double Y,
    double Width,
    double Height,
    int BorderRadius,
    string DisplayText,
    ActiveTicketSummaryDto? ActiveTicket,
    bool IsOnScreen = true);

/// <summary>
/// Minimal status summary for a ticket associated with an entity.
/// </summary>
public record ActiveTicketSummaryDto(
    Guid TicketId,
    int TicketNumber,
    string DisplayNumber,
    string TicketState,
    decimal GrandTotal,
    decimal TotalPaid,
    DateTime CreatedAt,
    DateTime? RunningTimerStartedAt = null,
    DateTime? ServerNow = null);

/// <summary>
/// Request to create a new entity screen.
/// </summary>
public record CreateEntityScreenRequest(
    string Name,
    Guid EntityTypeId,
    int SortOrder,
    string? IconName,
    string ScreenType,
    string? BackgroundImageData,
    int CanvasWidth,
    int CanvasHeight,
    List<Guid> EntityInstanceIds);
