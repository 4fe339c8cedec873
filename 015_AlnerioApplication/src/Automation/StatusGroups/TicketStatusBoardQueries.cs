namespace Alnerio.Application.Automation.StatusGroups;

using POS.DTOs;

/// <summary>One ticket card on a status board.</summary>
public record TicketStatusBoardCardDto(
  TicketSummaryDto Ticket,
  string? CustomerName,
  string? CustomerPhone,
  string? DeliveryAddress,
  string? EntityName,
  bool EarlierDay = false);

/// <summary>A status board column — one status and its tickets.</summary>
public record TicketStatusBoardColumnDto(TicketStatusStateDto State, IReadOnlyList<TicketStatusBoardCardDto> Tickets);

/// <summary>
/// The tickets on a status board group, one column per status.
/// </summary>
public record TicketStatusBoardDto(TicketStatusGroupDto Group, IReadOnlyList<TicketStatusBoardColumnDto> Columns, bool Truncated, string? TimeZone);
