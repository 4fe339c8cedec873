using System;

namespace Alnerio.Api.Endpoints;

/// <summary>Request to set or update a tag on a ticket.</summary>
/// <param name="Name">Tag name (case-insensitive unique per ticket).</param>
/// <param name="Value">Tag value.</param>
public record SetTagRequest(string Name, string Value);

/// <summary>Request to apply a discount to a ticket.</summary>
/// <param name="CalculationTypeId">The calculation type to use (Percentage or FixedAmount).</param>
/// <param name="Percentage">Percentage value (required for Percentage calculation type; 0–100).</param>
/// <param name="FixedAmount">Fixed amount value (required for FixedAmount calculation type; must be positive).</param>
/// <param name="OrderLineId">Optional item line to apply this discount to; null = ticket-level.</param>
/// <param name="Reason">Human-readable reason for the discount.</param>
public record ApplyDiscountRequest(
    Guid? CalculationTypeId,
    decimal? Percentage,
    decimal? FixedAmount,
    Guid? OrderLineId,
    string? Reason);

/// <summary>Request to set the free-text notes on an order line.</summary>
/// <param name="Notes">Notes text; null or empty clears the notes.</param>
public record SetOrderLineNotesRequest(string? Notes);

/// <summary>Request to change the quantity of an order line.</summary>
/// <param name="Quantity">New quantity; must be positive.</param>
public record SetOrderLineQuantityRequest(decimal Quantity);

/// <summary>Request to change the unit price of an order line manually.</summary>
/// <param name="UnitPrice">New unit price; must be non-negative.</param>
public record SetOrderLinePriceRequest(decimal UnitPrice);

/// <summary>
/// Request to move a ticket to a different department.
/// </summary>
/// <param name="TargetDepartmentId">Department to move the ticket to.</param>
/// <param name="CustomerId">Override the customer on the target context (optional).</param>
/// <param name="DeliveryAddress">Override the delivery address on the target context (optional).</param>
/// <param name="ScheduledAt">Scheduled date/time for the target context (optional).</param>
/// <param name="ReleaseEntityConfirmed">
/// Must be <c>true</c> when the ticket holds one or more entity locks. The cashier must
/// have explicitly confirmed the release impact before the client sets this flag.
/// </param>
/// <param name="ExpectedRowVersion">
/// Client-supplied row version from the ticket snapshot, compared against
/// the actual ticket row before processing.
/// </param>
/// <param name="RunningSessionConfirmed">
/// Must be <c>true</c> when the ticket holds one or more active running sessions. The cashier
/// must have explicitly confirmed that all running clocks will be detached.
/// </param>
public record MoveTicketToDepartmentRequest(
    Guid TargetDepartmentId,
    Guid? CustomerId = null,
    string? DeliveryAddress = null,
    DateTimeOffset? ScheduledAt = null,
    bool ReleaseEntityConfirmed = false,
    uint ExpectedRowVersion = 0,
    bool RunningSessionConfirmed = false);
