using System;
using System.Collections.Generic;

namespace Alnerio.Application.KDS.DTOs;

/// <summary>
/// DTO representing a KDS ticket shown on a display station (§25.4).
/// </summary>
public record KdsTicketDto(
    Guid Id,
    Guid StationId,
    Guid TicketId,
    int TicketNumber,
    string? DisplayNumber,
    string State,
    string Priority,
    string CreatedByUserName,
    DateTime CreatedAt,
    DateTime? StartedAt,
    DateTime? ReadyAt,
    DateTime? ServedAt,
    DateTime? VoidedAt,
    DateTime? ModifiedAt,
    Guid? EntityId,
    string? EntityTypeName,
    string? EntityName,
    List<KdsOrderLineDto> OrderLines);

/// <summary>
/// DTO representing a single order line within a KDS ticket.
/// </summary>
public record KdsOrderLineDto(
    Guid Id,
    Guid? OrderLineId,
    string? ProductNameAr,
    string? ProductNameEn,
    decimal Quantity,
    string? ModifiersJson,
    string? CustomizationsJson,
    string? Notes,
    int SortOrder,
    bool IsVoided,
    /// <summary>
    /// UN/ECE unit code for the order line quantity (e.g. EA, KGM, LTR).
    /// Defaults to "EA" (each).
    /// </summary>
    string? UnitCode = "EA");
