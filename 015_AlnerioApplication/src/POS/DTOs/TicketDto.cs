using Alnerio.Domain.POS.Enums;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Printing.Issuance;

namespace Alnerio.Application.POS.DTOs;

/// <summary>
/// Positional record, so callers bind by order. Parameters after CustomerName are optional, which
/// lets existing constructions keep compiling; new members belong at the end with a default. Record
/// equality compares the List and IReadOnlyList members by reference, not by content, so two
/// tickets with identical lines in separate lists are unequal. TicketTypeId defaults to Guid.Empty
/// and RowVersion to 0 when omitted. The nullable lists and chips use null to mean "not computed",
/// which is distinct from an empty list.
/// </summary>
public record TicketDto(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    int TicketNumber,
    string DisplayNumber,
    TicketState State,
    Guid CreatedByUserId,
    decimal Subtotal,
    decimal TotalTax,
    decimal TotalDiscount,
    decimal GrandTotal,
    decimal TotalPaid,
    decimal RemainingBalance,
    decimal ChangeAmount,
    string Currency,
    List<OrderLineDto> OrderLines,
    List<PaymentDto> Payments,
    List<TicketCalculationDto> Calculations,
    List<EntityLinkDto> EntityLinks,
    List<TicketTagDto> Tags,
    Guid? CustomerId,
    string? CustomerName,
    DateTime? SentToKitchenAt = null,
    Guid TicketTypeId = default,
    DateTimeOffset? ScheduledAt = null,
    string? DeliveryAddress = null,
    bool RequiresCustomer = false,
    bool RequiresAddress = false,
    bool RequiresScheduledAt = false,
    Guid? DepartmentId = null,
    Guid? EntryEntityLinkId = null,
    uint RowVersion = 0,
    // Composed display statuses of the ticket.
    IReadOnlyList<TicketStatusChipDto>? Statuses = null,
    // Entity types the ticket requires.
    IReadOnlyList<Guid>? RequiredEntityTypeIds = null,
    // Per-stamp deadline timers.
    IReadOnlyList<TicketTimerDto>? Timers = null,
    // Server time at response projection.
    DateTime? ServerNow = null,
    // Action availability of the ticket.
    IReadOnlyList<TicketAvailabilityDto>? Availability = null,
    // Per-ticket monetary fulfilment.
    TicketMoneyChipDto? Money = null,
    // Status group of the ticket's main status; null if there is none.
    Guid? MainStatusGroupId = null,
    // Per-ticket explicit "close on status" read-back.
    TicketCloseOnStatusDto? CloseOnStatus = null,
    // Per-ticket receipt-issuance chip; null when there is none.
    TicketReceiptChipDto? Receipt = null,
    // Debt-repayment payments collected on this ticket.
    decimal DebtCollected = 0,
    // Sale payment amount attributed to this ticket. Null where not computed.
    decimal? SalePaid = null,
    // Sale tenders of this ticket with their remaining refundable amount. Null where not computed.
    IReadOnlyList<RefundableTenderDto>? RefundableTenders = null,
    // Required-entities mode of the ticket's current state. Null when not computed.
    string? RequiredEntitiesMode = null);
