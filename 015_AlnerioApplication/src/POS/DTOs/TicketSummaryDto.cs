/*
 * Carries one ticket's summary figures, money totals, line counts and status chips as a flat
 * immutable record instead of its full order lines.
 */
using System;
using System.Collections.Generic;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Domain.POS.Enums;

namespace Alnerio.Application.POS.DTOs;

/// <summary>
/// The thirteen leading parameters are required, while the trailing ones default to null or zero,
/// so callers without type, status or timer data still construct positionally.
/// </summary>
public record TicketSummaryDto(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    int TicketNumber,
    string DisplayNumber,
    TicketState State,
    Guid CreatedByUserId,
    decimal GrandTotal,
    decimal TotalPaid,
    decimal RemainingBalance,
    string Currency,
    int OrderLineCount,
    DateTime CreatedAt,
    Guid? TicketTypeId = null,
    string? TicketTypeNameAr = null,
    string? TicketTypeNameEn = null,
    IReadOnlyList<TicketStatusChipDto>? Statuses = null,
    int RunningTimerCount = 0,
    TicketMoneyChipDto? Money = null,
    TicketStatusChipDto? MainStatus = null,
    int UnsentLineCount = 0,
    DateTime? ClosedAt = null
);
