/*
 * Immutable positional record for one shift's row in a day summary; the close time, counted cash,
 * variance and drawer terminal id are nullable, so any of them may be absent.
 */
using System;

namespace Alnerio.Application.Shifts.DTOs;

public record ShiftDaySummaryRowDto(
    Guid ShiftId,
    string Scope,
    Guid? DrawerTerminalId,
    string DrawerName,
    string CashierName,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    bool IsLive,
    int TicketCount,
    decimal TotalSales,
    decimal TaxCollected,
    int VoidCount,
    decimal VoidTotal,
    decimal ExpectedCash,
    decimal? ActualCash,
    decimal? Variance);
