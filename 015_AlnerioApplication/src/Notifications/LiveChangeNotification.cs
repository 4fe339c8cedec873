namespace Alnerio.Application.Notifications;

/// <summary>
/// "Something in this area changed": screens refetch. <see cref="Area"/> is one of
/// <see cref="LiveChangeAreas"/>; <see cref="Origin"/> is the hub connection that caused it.
/// </summary>
public sealed record LiveChangeNotification(
    string Area,
    Guid? BranchId,
    Guid? TicketId = null,
    Guid? UserId = null,
    Guid? TerminalId = null,
    bool? IsOpen = null,
    string? Origin = null);

/// <summary>A receipt was issued for a ticket.</summary>
public sealed record ReceiptIssuedNotification(
    Guid TicketId,
    Guid BranchId,
    Guid IssuanceId,
    string Kind);
